/*
 * Records one named match as a mutable value type: a qualified name, an arbitrary data object, and
 * the start index and length of the matched span. Because it is a struct, each copy is
 * independent, so changing a capture held in an array means writing to the array element itself.
 * Equality and hashing cover all four fields, and a null name is treated as empty.
 */
using System;

namespace Skybound.Syntax.Bnf
{
    public struct BnfCapture : IEquatable<BnfCapture>
    {
        [System.Diagnostics.DebuggerStepThrough]
        public BnfCapture(string qualifiedName, object data, int index, int length)
        {
            _QualifiedName = qualifiedName;
            _Data = data;
            _Index = index;
            _Length = length;
        }

        private string _QualifiedName;
        public string QualifiedName
        {
            get { return _QualifiedName ?? string.Empty; }
            set { _QualifiedName = value; }
        }

        private object _Data;
        public object Data
        {
            get { return _Data; }
            set { _Data = value; }
        }

        private int _Index;
        public int Index
        {
            get { return _Index; }
            set { _Index = value; }
        }

        private int _Length;
        public int Length
        {
            get { return _Length; }
            set { _Length = value; }
        }

        /// <summary>
        /// Exclusive end of the span: index 4 with length 3 gives 7.
        /// </summary>
        public int Last
        {
            get { return _Index + _Length; }
        }

        public override string ToString()
        {
            return "(" + _Index + ", " + _Length + ") " + QualifiedName + " {" + Convert.ToString(_Data) + "}";
        }

        public bool Equals(BnfCapture other)
        {
            return this.QualifiedName == other.QualifiedName &&
                object.Equals(this._Data, other._Data) &&
                this._Index == other._Index &&
                this._Length == other._Length;
        }

        public override int GetHashCode()
        {
            // Combines the same four fields that Equals compares. The name is read through the
            // property, so a null name and an empty name hash alike, which keeps hashing
            // consistent with equality.
            return 1481191556 ^
                this.QualifiedName.GetHashCode() ^
                (this._Data == null ? 0 : this._Data.GetHashCode()) ^
                this._Index.GetHashCode() ^
                this._Length.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return (obj is BnfCapture) ? Equals((BnfCapture)obj) : false;
        }

        public static bool operator ==(BnfCapture a, BnfCapture b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(BnfCapture a, BnfCapture b)
        {
            return !a.Equals(b);
        }
    }
}
