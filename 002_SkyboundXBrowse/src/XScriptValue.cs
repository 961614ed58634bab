/*
 * Models a script value as one of a closed set of immutable kinds: null, undefined, booleans,
 * numbers, NaN, strings, integer reference handles, arrays and ordered objects. Factory methods
 * and implicit conversions hand out shared instances for null, undefined, true, false, NaN and the
 * empty array and object. Each kind supplies its own truthiness, numeric conversions and equality.
 * Arrays and objects expose indexers, keys and values, while the other kinds return Undefined and
 * empty sequences. Parse builds values from JSON text through a visitor, and ToString hands off to
 * a shared serializer.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Skybound.XBrowse.Json;

namespace Skybound.XBrowse
{
    public abstract class XScriptValue : System.IEquatable<XScriptValue>
    {
        private static readonly IEnumerable<string> EmptyKeys = new string[0];

        private static readonly IEnumerable<XScriptValue> EmptyValues = new XScriptValue[0];

        /// <summary>
        /// A single serializer instance is shared by every ToString call.
        /// </summary>
        private static readonly XScriptValueSerializer DefaultSerializer = new XScriptValueSerializer();

        private static readonly XScriptValue _Null = new NullValue();
        private static readonly XScriptValue _Undefined = new UndefinedValue();
        private static readonly XScriptValue _True = new TrueValue();
        private static readonly XScriptValue _False = new FalseValue();
        private static readonly XScriptValue _NaN = new NaNValue();
        /// <summary>
        /// Shared empty containers that Array and Object return for zero-length input.
        /// </summary>
        private static readonly XScriptValue _EmptyArray = new ArrayValue(new XScriptValue[0]);
        private static readonly XScriptValue _EmptyObject = new ObjectValue(new OrderedDictionary());

        public static XScriptValue Null
        {
            get { return _Null; }
        }

        public static XScriptValue Undefined
        {
            get { return _Undefined; }
        }

        /// <summary>
        /// The constructor is private, so only the nested classes can derive from this type and the
        /// set of kinds stays closed.
        /// </summary>
        private XScriptValue()
        {
        }

        public abstract XScriptValueKind Kind { get; }

        /// <summary>
        /// Only reference values accept finalize handlers; every other kind throws
        /// NotSupportedException.
        /// </summary>
        public virtual void AddFinalizeHandler(System.Action action)
        {
            throw new System.NotSupportedException();
        }

        public abstract bool ToBoolean();

        public abstract int ToInt32();

        public abstract double ToDouble();

        public abstract override int GetHashCode();

        public abstract bool Equals(XScriptValue value);

        /// <summary>
        /// The base indexers return Undefined so any value can be indexed without a type check;
        /// only arrays and objects override them.
        /// </summary>
        public virtual XScriptValue this[int index]
        {
            get { return Undefined; }
        }

        public virtual XScriptValue this[string key]
        {
            get { return Undefined; }
        }

        public virtual IEnumerable<string> Keys
        {
            get { return EmptyKeys; }
        }

        public virtual IEnumerable<XScriptValue> Values
        {
            get { return EmptyValues; }
        }

        public virtual int Length
        {
            get { return 0; }
        }

        /// <summary>
        /// Sealed so that object-based equality always goes to the typed Equals of the concrete
        /// kind.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            return (obj is XScriptValue) && Equals((XScriptValue)obj);
        }

        /// <summary>
        /// A null left operand equals only a null right operand. Otherwise the left value's Equals
        /// decides, and every kind's Equals returns false for null, so a non-null value never
        /// equals null.
        /// </summary>
        public static bool operator ==(XScriptValue a, XScriptValue b)
        {
            if ((object)a == null) return (object)b == null;
            return a.Equals(b);
        }

        public static bool operator !=(XScriptValue a, XScriptValue b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public string ToString(bool escaped)
        {
            return DefaultSerializer.ConvertToString(this);
        }

        public static XScriptValue True
        {
            get { return _True; }
        }

        public static XScriptValue False
        {
            get { return _False; }
        }

        public static XScriptValue Boolean(bool value)
        {
            return value ? True : False;
        }

        /// <summary>
        /// A null reference converts to false instead of throwing.
        /// </summary>
        public static explicit operator bool(XScriptValue value)
        {
            return value != null && value.ToBoolean();
        }

        public static implicit operator XScriptValue(bool value)
        {
            return value ? True : False;
        }

        /// <summary>
        /// NaN always maps to the shared NaN instance. As a result a NumberValue never holds NaN,
        /// and its Equals, which uses ==, stays reflexive.
        /// </summary>
        public static XScriptValue Number(double value)
        {
            return double.IsNaN(value) ? NaN : (XScriptValue)new NumberValue(value);
        }

        public static XScriptValue NaN
        {
            get { return _NaN; }
        }

        /// <summary>
        /// A null reference converts the same way Null does, giving 0.
        /// </summary>
        public static explicit operator double(XScriptValue value)
        {
            return (value ?? XScriptValue.Null).ToDouble();
        }

        public static explicit operator int(XScriptValue value)
        {
            return (value ?? XScriptValue.Null).ToInt32();
        }

        public static implicit operator XScriptValue(double value)
        {
            return Number(value);
        }

        public static implicit operator XScriptValue(int value)
        {
            return Number(value);
        }

        public static XScriptValue String(string value)
        {
            return new StringValue(value);
        }

        /// <summary>
        /// A null reference converts through Null's serializer output instead of returning null.
        /// </summary>
        public static explicit operator string(XScriptValue value)
        {
            return (value ?? Null).ToString();
        }

        /// <summary>
        /// A null string becomes Null, not an empty StringValue.
        /// </summary>
        public static implicit operator XScriptValue(string value)
        {
            return value == null ? Null : String(value);
        }

        public static XScriptValue Reference(int handle)
        {
            return new ReferenceValue(handle);
        }

        public static XScriptValue EmptyArray
        {
            get { return _EmptyArray; }
        }

        /// <summary>
        /// The passed array is stored without copying, so later changes to it show through the
        /// value. A null array gives Null, and an empty array gives the shared EmptyArray.
        /// </summary>
        public static XScriptValue Array(params XScriptValue[] values)
        {
            return values == null ? Null : values.Length == 0 ? EmptyArray : (XScriptValue)new ArrayValue(values);
        }

        public static XScriptValue EmptyObject
        {
            get { return _EmptyObject; }
        }

        /// <summary>
        /// Pairs keys and values by index: a null key becomes an empty string, and a missing or
        /// null value becomes Undefined. A repeated key overwrites the earlier value but keeps its
        /// first position, so keys a, b, a give two entries, with a holding the third value. An
        /// empty key array returns EmptyObject whatever the values are.
        /// </summary>
        public static XScriptValue Object(string[] keys, XScriptValue[] values)
        {
            if (keys == null) throw new System.ArgumentNullException("keys");
            if (values == null) throw new System.ArgumentNullException("values");
            if (keys.Length == 0) return EmptyObject;

            OrderedDictionary dictionary = new OrderedDictionary();
            for (int i = 0; i < keys.Length; i++)
            {
                dictionary[keys[i] ?? ""] = (i < values.Length ? values[i] : null) ?? Undefined;
            }
            return new ObjectValue(dictionary);
        }

        /// <summary>
        /// Unlike the array form, a null value here becomes Null rather than Undefined.
        /// </summary>
        public static XScriptValue Object(string key1, XScriptValue value1)
        {
            return new ObjectValue(new OrderedDictionary { { key1 ?? "", value1 ?? Null } });
        }

        public static XScriptValue Object(string key1, XScriptValue value1, string key2, XScriptValue value2)
        {
            // Equal keys collapse into a single entry holding the second value.
            return key2 == key1
                ? Object(key2, value2)
                : new ObjectValue(new OrderedDictionary { { key1 ?? "", value1 ?? Null }, { key2 ?? "", value2 ?? Null } });
        }

        /// <summary>
        /// Null, undefined, true, false and NaN each exist as one shared instance. Their Equals is
        /// therefore reference identity, and their hash is a per-type constant.
        /// </summary>
        private sealed class NullValue : XScriptValue
        {
            public override XScriptValueKind Kind
            {
                get { return XScriptValueKind.Null; }
            }

            public override bool ToBoolean()
            {
                return false;
            }

            public override int ToInt32()
            {
                return 0;
            }

            public override double ToDouble()
            {
                return 0;
            }

            public override int GetHashCode()
            {
                return typeof(NullValue).GetHashCode();
            }

            public override bool Equals(XScriptValue obj)
            {
                return (object)obj == this;
            }
        }

        private sealed class UndefinedValue : XScriptValue
        {
            public override XScriptValueKind Kind
            {
                get { return XScriptValueKind.Undefined; }
            }

            public override bool ToBoolean()
            {
                return false;
            }

            public override int ToInt32()
            {
                return 0;
            }

            public override double ToDouble()
            {
                return 0;
            }

            public override int GetHashCode()
            {
                return typeof(UndefinedValue).GetHashCode();
            }

            public override bool Equals(XScriptValue obj)
            {
                return (object)obj == this;
            }
        }

        private sealed class TrueValue : XScriptValue
        {
            public override XScriptValueKind Kind
            {
                get { return XScriptValueKind.Boolean; }
            }

            public override bool ToBoolean()
            {
                return true;
            }

            public override int ToInt32()
            {
                return 1;
            }

            public override double ToDouble()
            {
                return 1;
            }

            public override int GetHashCode()
            {
                return typeof(TrueValue).GetHashCode();
            }

            public override bool Equals(XScriptValue obj)
            {
                return (object)obj == this;
            }
        }

        private sealed class FalseValue : XScriptValue
        {
            public override XScriptValueKind Kind
            {
                get { return XScriptValueKind.Boolean; }
            }

            public override bool ToBoolean()
            {
                return false;
            }

            public override int ToInt32()
            {
                return 0;
            }

            public override double ToDouble()
            {
                return 0;
            }

            public override int GetHashCode()
            {
                return typeof(FalseValue).GetHashCode();
            }

            public override bool Equals(XScriptValue obj)
            {
                return (object)obj == this;
            }
        }

        /// <summary>
        /// Only Number constructs this type, so the stored double is never NaN.
        /// </summary>
        private sealed class NumberValue : XScriptValue
        {
            private readonly double _NumberValue;

            public NumberValue(double numberValue)
            {
                this._NumberValue = numberValue;
            }

            public override XScriptValueKind Kind
            {
                get { return XScriptValueKind.Number; }
            }

            public override bool ToBoolean()
            {
                return _NumberValue != 0;
            }

            public override int ToInt32()
            {
                // The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
                return (int)this._NumberValue;
            }

            public override double ToDouble()
            {
                return _NumberValue;
            }

            public override int GetHashCode()
            {
                return typeof(NumberValue).GetHashCode() ^ this._NumberValue.GetHashCode();
            }

            public override bool Equals(XScriptValue obj)
            {
                // Kinds never mix in equality: the number 1 equals neither True nor the string
                // "1".
                return (obj is NumberValue) && ((NumberValue)obj)._NumberValue == this._NumberValue;
            }
        }

        /// <summary>
        /// Reports the Number kind like NumberValue does, but compares equal only to itself, so NaN
        /// equals NaN here, unlike with doubles.
        /// </summary>
        private sealed class NaNValue : XScriptValue
        {
            public override XScriptValueKind Kind
            {
                get { return XScriptValueKind.Number; }
            }

            public override bool ToBoolean()
            {
                return false;
            }

            public override int ToInt32()
            {
                return 0;
            }

            public override double ToDouble()
            {
                return double.NaN;
            }

            public override int GetHashCode()
            {
                return typeof(NaNValue).GetHashCode();
            }

            public override bool Equals(XScriptValue obj)
            {
                return (object)obj == this;
            }
        }

        private sealed class StringValue : XScriptValue
        {
            private readonly string _StringValue;

            public StringValue(string stringValue)
            {
                // A null string is stored as empty, which makes the value falsy and makes it parse
                // to NaN.
                this._StringValue = stringValue ?? "";
            }

            public override XScriptValueKind Kind
            {
                get { return XScriptValueKind.String; }
            }

            public override bool ToBoolean()
            {
                return _StringValue.Length != 0;
            }

            /// <summary>
            /// A parse failure yields NaN, which converts to 0; text such as "12" gives 12.
            /// </summary>
            public override int ToInt32()
            {
                double number = ToDouble();
                return double.IsNaN(number) == false ? (int)number : 0;
            }

            public override double ToDouble()
            {
                double doubleValue;
                // double.TryParse uses the current culture's number format, and text it cannot
                // parse gives NaN.
                return double.TryParse(_StringValue, out doubleValue) == false ? double.NaN : doubleValue;
            }

            public override int GetHashCode()
            {
                return typeof(StringValue).GetHashCode() ^ this._StringValue.GetHashCode();
            }

            /// <summary>
            /// Returns the raw text, bypassing the serializer that the base ToString uses.
            /// </summary>
            public override string ToString()
            {
                return this._StringValue;
            }

            public override bool Equals(XScriptValue obj)
            {
                return (obj is StringValue) && ((StringValue)obj)._StringValue == this._StringValue;
            }
        }

        /// <summary>
        /// Wraps an integer handle. Equality and hashing use only the handle, so two instances with
        /// the same handle are equal but keep separate finalize handlers.
        /// </summary>
        private sealed class ReferenceValue : XScriptValue
        {
            private readonly int _ReferenceValue;
            private System.Action _OnFinalize;

            public ReferenceValue(int handle)
            {
                this._ReferenceValue = handle;
            }

             /// <summary>
             /// Exchange takes the handler list and clears it in one step, so the combined handlers
             /// run at most once.
             /// </summary>
             ~ReferenceValue()
            {
                var handler = Interlocked.Exchange(ref _OnFinalize, null);
                if (handler != null) handler();
            }

            public override void AddFinalizeHandler(System.Action action)
            {
                // Lock-free append that retries until no other thread has changed the handler list
                // between the read and the swap.
                System.Action oldHandler, newHandler;
                do
                {
                    oldHandler = this._OnFinalize;
                    newHandler = (System.Action)System.Delegate.Combine(oldHandler, action);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this._OnFinalize, newHandler, oldHandler) != oldHandler);
            }

            public override XScriptValueKind Kind
            {
                get { return XScriptValueKind.Reference; }
            }

            /// <summary>
            /// A reference is always truthy and converts to its handle number.
            /// </summary>
            public override bool ToBoolean()
            {
                return true;
            }

            public override int ToInt32()
            {
                return this._ReferenceValue;
            }

            public override double ToDouble()
            {
                return this._ReferenceValue;
            }

            public override int GetHashCode()
            {
                return typeof(ReferenceValue).GetHashCode() ^ this._ReferenceValue.GetHashCode();
            }

            public override bool Equals(XScriptValue obj)
            {
                return (obj is ReferenceValue) && ((ReferenceValue)obj)._ReferenceValue == this._ReferenceValue;
            }
        }

        private sealed class ArrayValue : XScriptValue
        {
            private readonly XScriptValue[] _Items;

            public ArrayValue(XScriptValue[] items)
            {
                this._Items = items;
            }

            public override XScriptValueKind Kind
            {
                get { return XScriptValueKind.Array; }
            }

            public override bool ToBoolean()
            {
                return true;
            }

            public override int ToInt32()
            {
                double number = ToDouble();
                return double.IsNaN(number) == false ? (int)number : 0;
            }

            /// <summary>
            /// The number depends on the element count: [] gives 0, [5] gives 5, [1, 2] gives NaN,
            /// and a single boolean element gives NaN.
            /// </summary>
            public override double ToDouble()
            {
                if (_Items.Length == 0) return 0;
                if (_Items.Length > 1) return double.NaN;
                if (_Items[0] == XScriptValue.True || _Items[0] == XScriptValue.False) return double.NaN;
                return _Items[0].ToDouble();
            }

            /// <summary>
            /// The hash comes from the serialized text, so equal arrays hash alike whenever they
            /// serialize to the same text.
            /// </summary>
            public override int GetHashCode()
            {
                return typeof(ArrayValue).GetHashCode() ^ ToString().GetHashCode();
            }

            /// <summary>
            /// Lengths must match. A shared backing array returns true at once; otherwise elements
            /// are compared pairwise in order.
            /// </summary>
            public override bool Equals(XScriptValue obj)
            {
                ArrayValue value = obj as ArrayValue;
                if ((object)value == null || value._Items.Length != this._Items.Length) return false;
                if (value._Items == this._Items) return true;

                for (int i = 0; i < this._Items.Length; i++)
                {
                    if (value._Items[i].Equals(this._Items[i]) == false) return false;
                }
                return true;
            }

            public override XScriptValue this[int index]
            {
                // Out-of-range indexes and null slots both read as Undefined.
                get { return (index < 0 || index >= this.Length ? null : this._Items[index]) ?? Undefined; }
            }

            public override XScriptValue this[string key]
            {
                get
                {
                    int index;
                    // A numeric string key indexes the array, so "2" reads element 2; any other
                    // key gives Undefined.
                    return int.TryParse(key, out index) ? this[index] : Undefined;
                }
            }

            public override int Length
            {
                get { return _Items.Length; }
            }

            public override IEnumerable<string> Keys
            {
                // The keys are the index strings "0" through Length - 1.
                get { return Enumerable.Range(0, Length).Select(s => s.ToString()); }
            }

            public override IEnumerable<XScriptValue> Values
            {
                get { return _Items.Select(v => v ?? Undefined); }
            }
        }

        private sealed class ObjectValue : XScriptValue
        {
            private readonly OrderedDictionary _Dictionary;

            /// <summary>
            /// The dictionary is stored without copying. Its keys and values are cast to string and
            /// XScriptValue when read.
            /// </summary>
            public ObjectValue(OrderedDictionary dictionary)
            {
                this._Dictionary = dictionary;
            }

            public override XScriptValueKind Kind
            {
                get { return XScriptValueKind.Object; }
            }

            public override bool ToBoolean()
            {
                return true;
            }

            public override int ToInt32()
            {
                double number = ToDouble();
                return double.IsNaN(number) == false ? (int)number : 0;
            }

            public override int GetHashCode()
            {
                return typeof(ObjectValue).GetHashCode() ^ ToString().GetHashCode();
            }

            /// <summary>
            /// Counts must match, and the values at each insertion index must be equal, so the same
            /// pairs in a different order compare unequal.
            /// </summary>
            public override bool Equals(XScriptValue obj)
            {
                ObjectValue value = obj as ObjectValue;
                if ((object)value == null || value._Dictionary.Count != this._Dictionary.Count) return false;
                if (value._Dictionary == this._Dictionary) return true;

                for (int i = 0; i < this._Dictionary.Count; i++)
                {
                    if (value._Dictionary[i].Equals(this._Dictionary[i]) == false) return false;
                }
                return true;
            }

            /// <summary>
            /// Objects never convert to a number, so their ToInt32 gives 0.
            /// </summary>
            public override double ToDouble()
            {
                return double.NaN;
            }

            /// <summary>
            /// Integer indexing reads by insertion position, not by key.
            /// </summary>
            public override XScriptValue this[int index]
            {
                get { return (index < 0 || index >= this._Dictionary.Count ? null : (XScriptValue)this._Dictionary[index]) ?? Undefined; }
            }

            public override XScriptValue this[string key]
            {
                // Missing keys and null stored values both read as Undefined.
                get { return this._Dictionary.Contains(key) ? (XScriptValue)this._Dictionary[key] ?? Undefined : Undefined; }
            }

            public override int Length
            {
                get { return _Dictionary.Count; }
            }

            public override IEnumerable<string> Keys
            {
                get { return this._Dictionary.Keys.Cast<string>(); }
            }

            public override IEnumerable<XScriptValue> Values
            {
                get { return this._Dictionary.Values.Cast<XScriptValue>(); }
            }
        }

        /// <summary>
        /// Throws on null input. Otherwise the visitor maps each JSON construct to the matching
        /// value kind.
        /// </summary>
        public static XScriptValue Parse(string json)
        {
            if (json == null) throw new System.ArgumentNullException("json");
            return new XScriptValueJsonVisitor().Visit(json);
        }

        private class XScriptValueJsonVisitor : JsonVisitor<XScriptValue>
        {
            protected override XScriptValue VisitNull()
            {
                return XScriptValue.Null;
            }

            protected override XScriptValue VisitBoolean(bool boolean)
            {
                return boolean;
            }

            protected override XScriptValue VisitNumber(double number)
            {
                return number;
            }

            protected override XScriptValue VisitString(string stringValue)
            {
                return stringValue;
            }

            protected override XScriptValue VisitArray(XScriptValue[] array)
            {
                return Array(array);
            }

            /// <summary>
            /// A single-key object {"#": n} whose value's string form parses as an int becomes a
            /// Reference handle instead of an object. Every other object keeps its keys and values.
            /// </summary>
            protected override XScriptValue VisitObject(string[] keys, XScriptValue[] values)
            {
                int number;
                return keys.Length == 1 && keys[0] == "#" && int.TryParse(values[0].ToString(), out number)
                    ? VisitHexNumber(number)
                    : Object(keys, values);
            }

            protected override XScriptValue VisitUndefined()
            {
                return XScriptValue.Undefined;
            }

            /// <summary>
            /// Hex numbers become reference handles, not numbers.
            /// </summary>
            protected override XScriptValue VisitHexNumber(int hexNumber)
            {
                return XScriptValue.Reference(hexNumber);
            }
        }
    }
}
