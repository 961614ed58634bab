/*
 * Holds a read-only sequence of ints, keeping up to four in fields and the rest in an extra array,
 * so short sequences need no array. Values are fixed at creation: SetItemCopy returns a changed
 * copy, and the ICollection mutators throw. Equality compares the count, the four fields and the
 * extra array's contents, and GetHashCode mixes the same values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Responsive.Layout
{
    internal struct HybridSequence : IEquatable<HybridSequence>, System.Collections.Generic.ICollection<int>
    {
        /// <summary>
        /// ItemsInUse counts only the inline fields (0 to 4), and Length adds the extra array's
        /// length. Only Create(int[]) sets ExtraItems, and only for more than four values.
        /// </summary>
        private int ItemsInUse;
        private int Item1, Item2, Item3, Item4;
        private int[] ExtraItems;

        public static HybridSequence Create(int value1)
        {
            return new HybridSequence() { ItemsInUse = 1, Item1 = value1 };
        }
        public static HybridSequence Create(int value1, int value2)
        {
            return new HybridSequence() { ItemsInUse = 2, Item1 = value1, Item2 = value2 };
        }
        public static HybridSequence Create(int value1, int value2, int value3)
        {
            return new HybridSequence() { ItemsInUse = 3, Item1 = value1, Item2 = value2, Item3 = value3 };
        }
        public static HybridSequence Create(int value1, int value2, int value3, int value4)
        {
            return new HybridSequence() { ItemsInUse = 4, Item1 = value1, Item2 = value2, Item3 = value3, Item4 = value4 };
        }
        public static HybridSequence Create(int[] array)
        {
            // A null or empty array gives the default value, whose Length is 0.
            if (array == null) return default(HybridSequence);
            switch (array.Length)
            {
                case 0: return default(HybridSequence);
                case 1: return new HybridSequence() { ItemsInUse = 1, Item1 = array[0] };
                case 2: return new HybridSequence() { ItemsInUse = 2, Item1 = array[0], Item2 = array[1] };
                case 3: return new HybridSequence() { ItemsInUse = 3, Item1 = array[0], Item2 = array[1], Item3 = array[2] };
                case 4: return new HybridSequence() { ItemsInUse = 4, Item1 = array[0], Item2 = array[1], Item3 = array[2], Item4 = array[3] };
                default:
                    // With five or more values, the first four go in fields and the rest are
                    // copied into a new array, so later changes to the caller's array do not reach
                    // the sequence.
                    var ret = Create(array[0], array[1], array[2], array[3]);
                    ret.ExtraItems = new int[array.Length - 4];
                    Array.Copy(array, 4, ret.ExtraItems, 0, array.Length - 4);
                    return ret;
            }
        }

        public int Length
        {
            get { return ItemsInUse + (ExtraItems == null ? 0 : ExtraItems.Length); }
        }

        public int this[int index]
        {
            get
            {
                // The index is checked against Length first, so unused fields are never returned.
                if (index < 0 || index >= Length) throw new ArgumentOutOfRangeException("index");
                switch (index)
                {
                    case 0: return Item1;
                    case 1: return Item2;
                    case 2: return Item3;
                    case 3: return Item4;
                    default: return ExtraItems[index - 4];
                }
            }
        }

        public int[] ToArray()
        {
            switch (Length)
            {
                case 0: return new int[0];
                case 1: return new int[] { Item1 };
                case 2: return new int[] { Item1, Item2 };
                case 3: return new int[] { Item1, Item2, Item3 };
                case 4: return new int[] { Item1, Item2, Item3, Item4 };
                // From five items on, ExtraItems is present, and its contents are copied after the
                // four fields.
                default:
                    var arr = new int[Length];
                    arr[0] = Item1;
                    arr[1] = Item2;
                    arr[2] = Item3;
                    arr[3] = Item4;
                    ExtraItems.CopyTo(arr, 4);
                    return arr;
            }
        }

        public HybridSequence SetItemCopy(int index, int value)
        {
            if (index < 0 || index >= Length) throw new ArgumentOutOfRangeException("index");
            // Copying the struct shares the ExtraItems array, so a change past the fourth item
            // clones that array first and leaves the original sequence as it was; the four fields
            // copy by value.
            var other = this;
            switch (index)
            {
                case 0: other.Item1 = value; return other;
                case 1: other.Item2 = value; return other;
                case 2: other.Item3 = value; return other;
                case 3: other.Item4 = value; return other;
                default:
                    other.ExtraItems = (int[])other.ExtraItems.Clone();
                    other.ExtraItems[index - 4] = value;
                    return other;
            }
        }

        #region "Equals"
        #region IEquatable<HybridSequence> Members

        public bool Equals(HybridSequence other)
        {
            // Unused fields stay zero in every instance made by Create or SetItemCopy, so
            // comparing all four fields agrees with comparing only the used ones.
            if (this.ItemsInUse != other.ItemsInUse) return false;
            if (Item1 != other.Item1 || Item2 != other.Item2 || Item3 != other.Item3 || Item4 != other.Item4) return false;
            if (!ArrayHelpers.LengthAndElementsEqual(this.ExtraItems, other.ExtraItems)) return false;
            return true;
        }

        #endregion

        public override int GetHashCode()
        {
            // The shifts make the hash depend on each value's position, not only on which values
            // are present.
            return typeof(HybridSequence).GetHashCode() ^ Item1.GetHashCode() ^ (Item2.GetHashCode() << 3) ^ (Item3.GetHashCode() << 7) ^ (Item4.GetHashCode() << 11) ^ ArrayHelpers.GetHashCodeForContents(ExtraItems);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is HybridSequence)) return false;
            return Equals((HybridSequence)obj);
        }

        public static bool operator ==(HybridSequence a, HybridSequence b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(HybridSequence a, HybridSequence b)
        {
            return !a.Equals(b);
        }
        #endregion

        /// <summary>
        /// Enumerates the items in the sequence.
        /// </summary>
        public IEnumerator<int> GetEnumerator()
        {
            // Enumeration stops at ItemsInUse, so unused fields are skipped, and extra items are
            // reached only after all four fields.
            if (ItemsInUse <= 0) yield break;
            yield return Item1;
            if (ItemsInUse <= 1) yield break;
            yield return Item2;
            if (ItemsInUse <= 2) yield break;
            yield return Item3;
            if (ItemsInUse <= 3) yield break;
            yield return Item4;
            if (ExtraItems != null)
            {
                for (var i = 0; i < ExtraItems.Length; ++i)
                {
                    yield return ExtraItems[i];
                }
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        void ICollection<int>.Add(int item)
        {
            throw new NotSupportedException();
        }
        void ICollection<int>.Clear()
        {
            throw new NotSupportedException();
        }
        bool ICollection<int>.Remove(int item)
        {
            throw new NotSupportedException();
        }
        public bool Contains(int item)
        {
            return Enumerable.Contains(this, item);
        }
        public void CopyTo(int[] array, int arrayIndex)
        {
            Require.NotNull(array, "array");
            // Throws before writing anything when the array lacks room from arrayIndex on, so a
            // short array is left untouched.
            if (arrayIndex + this.Length > array.Length) throw new ArgumentException("The given array is not long enough.");
            foreach (var i in this) array[arrayIndex++] = i;
        }
        int ICollection<int>.Count
        {
            get { return Length; }
        }
        bool ICollection<int>.IsReadOnly
        {
            get { return true; }
        }
    }
}
