using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Skybound
{
    [DebuggerStepThrough]
    public class Region32
    {
        /// <summary>
        /// The bounds are a quarter of the int range, so that Right and Bottom do not overflow:
        /// int.MinValue / 256 is -8388608, and adding the width 16776960 gives 8388352. Code that
        /// offsets or splits regions can then stay within int range.
        /// </summary>
        private static readonly Rect32 Infinity = new Rect32(int.MinValue / 256, int.MinValue / 256, 16776960, 16776960);

        /// <summary>
        /// The class keeps these rectangles non-overlapping and sorted by top, then left.
        /// SortedInsert and IsEqualTo rely on that order. Only the first Count entries of the
        /// backing array are valid.
        /// </summary>
        private DynamicArray<Rect32> Rectangles;

        /// <summary>
        /// Initializes a new instance of the Region class with empty interior.
        /// </summary>
        public Region32()
        {
            Rectangles = new DynamicArray<Rect32>();
        }

        /// <summary>
        /// Initializes a new instance of the Region class to the specified rectangle.
        /// </summary>
        /// <param name="rect">Rectangle to set as the array</param>
        public Region32(Rect32 rect)
        {
            // Empty rectangles are never stored, so IsEmpty can be a plain count test.
            Rectangles = rect.IsEmpty ?
                new DynamicArray<Rect32>() :
                new DynamicArray<Rect32> { rect };
        }

        /// <summary>
        /// Initializes a new instance of the Region class from a list of rectangles.
        /// </summary>
        /// <param name="rectangles">This must hold no overlapping rectangles, ordered by top, then left.</param>
        private Region32(DynamicArray<Rect32> rectangles)
        {
            this.Rectangles = rectangles;
        }

        /// <summary>
        /// The caller must supply rectangles that do not overlap and are sorted by top, then left,
        /// because nothing here checks them. The array is used directly, so later changes to it
        /// affect the region.
        /// </summary>
        public static Region32 FromNonOverlappingRectangles(Rect32[] rects, int count)
        {
            return new Region32(new DynamicArray<Rect32>(rects, count));
        }

        /// <summary>
        /// Calculates the bounding box for a region 
        /// </summary>
        /// <returns>A Rectangle that represents the Inside of the region</returns>
        public Rect32 GetBounds()
        {
            // The bounds are the union of the component rectangles. An empty region gives
            // Rect32.Empty.
            switch (Rectangles.Count)
            {
                case 0: return Rect32.Empty; // Empty rectangle,
                case 1: return Rectangles.Array[0];
                default:
                    {
                        var rects = Rectangles.Array;
                        var count = Rectangles.Count;

                        var bounds = rects[0];
                        for (var i = 1; i < Rectangles.Count; i++)
                        {
                            var regionRectangle = rects[i];
                            if (regionRectangle.Left < bounds.Left)
                                bounds.Left = regionRectangle.Left;
                            if (regionRectangle.Top < bounds.Top)
                                bounds.Top = regionRectangle.Top;
                            if (regionRectangle.Right > bounds.Right)
                                bounds.Right = regionRectangle.Right;
                            if (regionRectangle.Bottom > bounds.Bottom)
                                bounds.Bottom = regionRectangle.Bottom;

                        }

                        return bounds;
                    }
            }
        }


        /// <summary>
        /// Tests for equality between two regions, comparing their rectangles one by one.
        /// </summary>
        /// <param name="rgn">The argument region</param>
        /// <returns>Boolean value True / False whether the two regions are equal</returns>
        public bool IsEqualTo(Region32 rgn)
        {
            if (rgn == null)
                throw new ArgumentNullException("rgn");
            // This is an exact comparison of the stored rectangles. Two regions covering the same
            // area but split differently compare unequal.
            if (Rectangles.Count != rgn.Rectangles.Count)
                return false;

            // only if the regions are the same size & same rectangles is the following true
            for (var index = 0; index < Rectangles.Count; ++index)
            {
                if (Rectangles.Array[index] != rgn.Rectangles.Array[index])
                    return false;
            }
            return true;
        }

        public bool IsEqualTo(Rect32 rect)
        {
            return Rectangles.Count == 1 && Rectangles.Array[0] == rect;
        }

        /// <summary>
        /// Tests whether the specified point is contained within this region 
        /// </summary>
        /// <param name="pt">The point to test</param>
        /// <returns>True if the point is contained within the region, False otherwise</returns>
        /// 
        /// <remarks>
        /// This is only true if the point is inside some rectangle that makes up the region 
        /// So, a point could be inside the bounding box for the region, but not inside
        /// the region itself.
        /// </remarks>
        public bool Contains(Point32 pt)
        {
            // A point inside the bounding box but in a gap between rectangles gives false.
            return Rectangles.Any(x => x.Contains(pt));
        }

        /// <summary>
        /// Tests whether the specified rectangle is contained within this region
        /// </summary>
        /// <param name="rect">The rectangle to test</param>
        /// <returns>True if the rectangle is entirely contained within the region, False if part, or all, of the 
        /// rectangle is NOT contained in the region</returns>
        /// 
        /// <remarks>
        /// This returns true only IF AND ONLY IF the rectangle is ENTIRELY contained INSIDE the region.  If
        /// any part of the rectangle is not within the region, then this returns false.
        /// </remarks>
        public bool Contains(Rect32 rect)
        {
            // The single-rectangle case avoids building an inverse. Operator precedence makes this
            // IsInfinite || (Count == 1 && contains).
            if (IsInfinite || Rectangles.Count == 1 && Rectangles[0].Contains(rect))
                return true;

            if (IsEmpty)
                return false;

            //clone, invert & intersect.
            return !Clone().Invert().IntersectsWith(rect);
        }

        /// <summary>
        /// Check if this region contains another region.
        /// </summary>
        /// <param name="rgn"></param>
        /// <returns></returns>
        public bool Contains(Region32 rgn)
        {
            // An empty region contains nothing, even an empty argument, because of this order of
            // checks.
            if (IsInfinite)
                return true;

            if (IsEmpty)
                return false;

            // Inverting a region splits Infinity once per rectangle, so this region is inverted
            // only when it has no more rectangles than the argument; otherwise this region is
            // subtracted from a copy of the argument.
            if (rgn.Rectangles.Count < Rectangles.Count)
                return rgn.Clone().Not(this).IsEmpty; // subtracting from the argument region is better/faster

            return !Clone().Invert().IntersectsWith(rgn); // invert this is better
        }

        public bool IntersectsWith(Rect32 rect)
        {
            return Rectangles.Any(x => rect.IntersectsWith(x));
        }

        public bool IntersectsWith(Region32 rgn)
        {
            return Rectangles.Any(x => rgn.Rectangles.Any(rgn_x => rgn_x.IntersectsWith(x)));
        }

        /// <summary>
        /// Clones the current region 
        /// </summary>
        /// <returns>A cloned Region with the properties and array defined of the current region object</returns>
        public Region32 Clone()
        {
            // The array is copied, so the clone shares no storage with this region.
            return new Region32(new DynamicArray<Rect32>((Rect32[])Rectangles.Array.Clone(), Rectangles.Count));
        }

        /// <summary>
        /// Empties this region so that it can be used with the Union method.
        /// </summary>
        public Region32 MakeEmpty()
        {
            Rectangles.Clear();
            return this;
        }

        /// <summary>
        /// "Infinite" means exactly the single Infinity rectangle. IsInfinite tests it that way.
        /// </summary>
        public Region32 MakeInfinite()
        {
            Rectangles.Clear();
            Rectangles.Add(Infinity);
            return this;
        }

        /// <summary>
        /// Gets whether this region is an empty region, that is, it holds no rectangles.
        /// </summary>
        /// <value><c>true</c> if this instance is empty; otherwise, <c>false</c>.</value>
        public bool IsEmpty
        {
            get
            {
                return Rectangles.Count == 0;
            }
        }

        public bool IsInfinite
        {
            get
            {
                // A region that covers the same area with several rectangles is not reported as
                // infinite.
                return IsEqualTo(Infinity);
            }
        }

        #region Offset

        /// <summary>
        /// Each rectangle is shifted in place. Region order is unchanged because every rectangle
        /// moves by the same amount.
        /// </summary>
        public Region32 Offset(int x, int y)
        {
            for (var i = 0; i < Rectangles.Count; i++)
                Rectangles.Array[i].Offset(x, y);
            return this;
        }

        public Region32 Offset(Point32 offset)
        {
            return Offset(offset.X, offset.Y);
        }

        #endregion


        #region intersection tests

        // Intersection tests.
        /* t = a  rationale: t (template) stands for the left side of equation, ad is for right side. */
        //       t++++++
        //    ad----+   |   start_t <= start_ad
        //       |  |   |   start_t > start_ad
        //          |   |   end_t > start_ad
        //              |   end_t > end_ad
        // Return value -        1    2   3   4

        private static int GetIntersectionCode(int start_t, int end_t, int start_ad, int end_ad)
        {
            return start_t <= start_ad ?
                (end_t <= start_ad ? 0 : end_t >= end_ad ? 2 : 1) :
                (start_t >= end_ad ? 0 : end_t >= end_ad ? 4 : 3);
        }

        /// <summary>
        /// Optimize may move or remove entries, so the index must not be used after this call.
        /// </summary>
        private void SetAndOptimize(int index, int left, int top, int right, int bottom)
        {
            Rectangles.Array[index] = Rect32.FromLTRB(left, top, right, bottom);
            Optimize(index);
        }

        private void InsertAndOptimize(int left, int top, int right, int bottom)
        {
            // Optimize starts from the insert position, so neighbours of the new rectangle get
            // merged.
            Optimize(SortedInsert(Rect32.FromLTRB(left, top, right, bottom)));
        }

        #endregion

        #region and operation

        /// <summary>
        /// The old array is handed to a temporary region, then Infinity is reduced by each of its
        /// rectangles. The result is the complement, bounded by Infinity.
        /// </summary>
        public Region32 Invert()
        {
            Region32 old = new Region32(Rectangles);
            Rectangles = new DynamicArray<Rect32> { Infinity };
            Not(old);
            return this;
        }

        public Region32 And(Region32 rgn)
        {
            // A and B equals A minus (not B). The argument is cloned, so it is left unchanged.
            return Not(rgn.Clone().Invert());
        }

        /// <summary>
        /// Gets the intersection of a rectangle with the current region.
        /// </summary>
        /// <param name="rect">A structure that specifies the rectangle to intersect with the current region.</param>
        public Region32 And(Rect32 rect)
        {
            if (rect.IsEmpty)
            {
                MakeEmpty();
                return this;
            }

            return Not(new Region32(rect).Invert());
        }
       
        #endregion

        #region or operation

        /// <summary>
        /// Union (OR).  Update this region and return it modified by OR'ing
        /// it with a rectangle.
        /// </summary>
        /// <param name="rect"></param>
        /// <returns></returns>
        public Region32 Or(Rect32 rect)
        {
            // An empty rectangle, or one already inside the only rectangle, changes nothing.
            if ((Rectangles.Count == 1 && Rectangles.Array[0].Contains(rect)) || rect.IsEmpty)
                return this;

            rect.Normalize();
            if (rect.IsEmpty)
                return this;

            if (Rectangles.Count == 0)
            {
                Rectangles.Add(rect);
            }
            else
            {
                // The overlap is cut from the existing rectangles first, so the inserted rectangle
                // never overlaps any of them.
                Not(rect);
                Optimize(SortedInsert(rect));
            }
            return this;
        }

        public Region32 Or(Region32 rgn)
        {
            foreach (var t in rgn.Rectangles)
                Or(t);
            return this;
        }

        public Region32 Xor(Region32 rgn)
        {
            // The part of rgn outside this region is taken before this region is changed.
            // Computing it afterwards would give the wrong set.
            var diff = rgn.Clone().Not(this);
            return Not(rgn).Or(diff);
        }

        public Region32 Xor(Rect32 rect)
        {
            if (rect.IsEmpty)
                return this;
            // XOR is (this - rect) combined with (rect - this). The second part is computed first,
            // from the unchanged region.
            var diff = new Region32(rect).Not(this);
            return Not(rect).Or(diff);
        }
        
        #endregion


        #region NOT operation

        public Region32 Not(Region32 rgn)
        {
            foreach (var t in rgn.Rectangles)
                Not(t);
            return this;
        }

        public Region32 Not(Rect32 rect)
        {
            // A single rectangle covered by rect is cleared directly. This check runs before the
            // empty test, but an empty rect cannot contain anything.
            if (Rectangles.Count == 1 && rect.Contains(Rectangles.Array[0]))
            {
                Rectangles.Clear();
                return this;
            }

            if (rect.IsEmpty)
                return this;

            rect.Normalize();
            if (rect.IsEmpty)
                return this;

            // The loop walks backward, so inserts and removes at or after index do not skip
            // rectangles still to be visited.
            var index = Rectangles.Count - 1;
            while (index >= 0)
            {
                var elemR = Rectangles.Array[index];
                var x_code = GetIntersectionCode(rect.X, rect.Right, elemR.X, elemR.Right);
                if (x_code == 0)
                {
                    index--;
                    continue;
                }
                var y_code = GetIntersectionCode(rect.Y, rect.Bottom, elemR.Y, elemR.Bottom);
                if (y_code == 0)
                {
                    index--;
                    continue;
                }
                // The x code goes in the high nibble and the y code in the low one. For example,
                // x=3, y=1 gives 0x31. Each case splits elemR into the pieces left outside rect.
                var code = x_code << 4 | y_code;

                switch (code)
                {
                    case 1 << 4 | 1:
                        SetAndOptimize(index, rect.Right, elemR.Y, elemR.Right, rect.Bottom);
                        InsertAndOptimize(elemR.X, rect.Bottom, elemR.Right, elemR.Bottom);
                        break;
                    case 1 << 4 | 2:
                        Rectangles.Array[index].Left = rect.Right;
                        Optimize(index);
                        break;
                    case 1 << 4 | 3:
                        SetAndOptimize(index, elemR.X, elemR.Y, elemR.Right, rect.Y);
                        InsertAndOptimize(rect.Right, rect.Y, elemR.Right, rect.Bottom);
                        InsertAndOptimize(elemR.X, rect.Bottom, elemR.Right, elemR.Bottom);
                        break;
                    case 1 << 4 | 4:
                        SetAndOptimize(index, elemR.X, elemR.Y, elemR.Right, rect.Y);
                        InsertAndOptimize(rect.Right, rect.Y, elemR.Right, elemR.Bottom);
                        break;
                    case 2 << 4 | 1:
                        Rectangles.RemoveAt(index);
                        InsertAndOptimize(elemR.X, rect.Bottom, elemR.Right, elemR.Bottom);
                        break;
                    case 2 << 4 | 2:
                        Rectangles.RemoveAt(index);
                        break;
                    case 2 << 4 | 3:
                        SetAndOptimize(index, elemR.X, elemR.Y, elemR.Right, rect.Y);
                        InsertAndOptimize(elemR.X, rect.Bottom, elemR.Right, elemR.Bottom);
                        break;
                    case 2 << 4 | 4:
                        Rectangles.Array[index].Bottom = rect.Y;
                        Optimize(index);
                        break;
                    case 3 << 4 | 1:
                        {
                            SetAndOptimize(index, elemR.X, elemR.Y, rect.X, rect.Bottom);
                            InsertAndOptimize(rect.Right, elemR.Y, elemR.Right, rect.Bottom);
                            InsertAndOptimize(elemR.X, rect.Bottom, elemR.Right, elemR.Bottom);
                        }
                        break;
                    case 3 << 4 | 2:
                        Rectangles.Array[index].Right = rect.X;
                        Optimize(index);
                        InsertAndOptimize(rect.Right, elemR.Y, elemR.Right, elemR.Bottom);
                        break;
                    case 3 << 4 | 3:
                        SetAndOptimize(index, elemR.X, elemR.Y, elemR.Right, rect.Y);
                        InsertAndOptimize(elemR.X, rect.Y, rect.X, rect.Bottom);
                        InsertAndOptimize(rect.Right, rect.Y, elemR.Right, rect.Bottom);
                        InsertAndOptimize(elemR.X, rect.Bottom, elemR.Right, elemR.Bottom);
                        break;
                    case 3 << 4 | 4:
                        SetAndOptimize(index, elemR.X, elemR.Y, elemR.Right, rect.Y);
                        InsertAndOptimize(elemR.X, rect.Y, rect.X, elemR.Bottom);
                        InsertAndOptimize(rect.Right, rect.Y, elemR.Right, elemR.Bottom);
                        break;
                    case 4 << 4 | 1:
                        Rectangles.Array[index].Right = rect.X;
                        Rectangles.Array[index].Bottom = rect.Bottom;
                        Optimize(index);
                        InsertAndOptimize(elemR.X, rect.Bottom, elemR.Right, elemR.Bottom);
                        break;
                    case 4 << 4 | 2:
                        Rectangles.Array[index].Right = rect.X;
                        Optimize(index);
                        break;
                    case 4 << 4 | 3:
                        SetAndOptimize(index, elemR.X, elemR.Y, elemR.Right, rect.Y);
                        InsertAndOptimize(elemR.X, rect.Y, rect.X, rect.Bottom);
                        InsertAndOptimize(elemR.X, rect.Bottom, elemR.Right, elemR.Bottom);
                        break;
                    case 4 << 4 | 4:
                        SetAndOptimize(index, elemR.X, elemR.Y, elemR.Right, rect.Y);
                        InsertAndOptimize(elemR.X, rect.Y, rect.X, elemR.Bottom);
                        break;
                }

                // Optimize may have merged or removed entries, so index is clamped back into range
                // before the next step.
                index = Math.Min(index - 1, Rectangles.Count - 1);
            }

            return this;
        }

        #endregion


        #region Optimize

        /// <summary>
        /// Merges the rectangle at the specified index with adjacent rectangles where possible.
        /// </summary>
        /// <param name="index"></param>
        private void Optimize(int index)
        {
            // Each merge changes the neighbours, so the loop repeats until no merge applies.
            while (true)
            {
                if (index > Rectangles.Count - 1)
                    return;

                var current = Rectangles.Array[index];

                // if right==next.left and equal top & bottom then right-next.left
                if (index < Rectangles.Count - 1)
                {
                    var next = Rectangles.Array[index + 1];
                    if (current.Y == next.Y && current.Right == next.X)
                    {
                        // Side-by-side rectangles with the same top are joined to the shorter
                        // height. The leftover lower strip of the taller one is inserted again,
                        // sorted.
                        Rectangles.Array[index] = Rect32.FromLTRB(current.X, current.Y, next.Right, Math.Min(next.Bottom, current.Bottom));
                        if (next.Bottom < current.Bottom)
                        {
                            Rectangles.RemoveAt(index + 1);
                            InsertAndOptimize(current.X, next.Bottom, current.Right, current.Bottom);
                        }
                        else if (next.Bottom > current.Bottom)
                        {
                            Rectangles.RemoveAt(index + 1);
                            InsertAndOptimize(next.X, current.Bottom, next.Right, next.Bottom);
                        }
                        else
                        {
                            Rectangles.RemoveAt(index + 1);
                        }
                        continue;
                    }
                }

                // if left==prev.right and equal top & bottom then prev.right-left
                if (index > 0)
                {
                    var prev = Rectangles.Array[index - 1];
                    if (current.Y == prev.Y && current.X == prev.Right)
                    {
                        index--;
                        Rectangles.Array[index] = Rect32.FromLTRB(prev.X, prev.Y, current.Right, Math.Min(prev.Bottom, current.Bottom));
                        if (prev.Bottom < current.Bottom)
                        {
                            Rectangles.RemoveAt(index + 1);
                            InsertAndOptimize(current.X, prev.Bottom, current.Right, current.Bottom);
                        }
                        else if (prev.Bottom > current.Bottom)
                        {
                            Rectangles.RemoveAt(index + 1);
                            InsertAndOptimize(prev.X, current.Bottom, prev.Right, prev.Bottom);
                        }
                        else
                        {
                            Rectangles.RemoveAt(index + 1);
                        }
                        continue;
                    }
                }

                // if top==bottom, merge top & bottom
                var merged = false;
                var rects = Rectangles.Array;
                var bottom = current.Bottom;
                // This searches for a rectangle with the same horizontal extent to stack
                // vertically. Rectangles that start below this bottom are skipped.
                for (var i = index + 1; i < Rectangles.Count; i++)
                {
                    var top = rects[i].Y;
                    if (bottom < top) continue;
                    var next = rects[i];
                    if (next.X == current.X && next.Width == current.Width)
                    {
                        // The merged entry keeps the earlier index because it has the smaller top.
                        rects[index].Height += next.Height;
                        Rectangles.RemoveAt(i);
                        merged = true;
                        break;
                    }
                }
                if (merged)
                    continue;

                // If the current rectangle's top equals an earlier one's bottom, and both have the
                // same horizontal extent, the earlier one grows and the current one is removed.
                for (var i = index - 1; i >= 0; i--)
                {
                    if (current.Y != rects[i].Bottom)
                        continue;

                    var prev = rects[i];
                    if (prev.X == current.X && prev.Width == current.Width)
                    {
                        rects[i].Height += current.Height;
                        Rectangles.RemoveAt(index);
                        index = i;
                        merged = true;
                        break;
                    }
                }
                if (!merged)
                    return;
            }
        }


        #endregion

        #region Rectangle list handling.

        private class RectangleComparer : IComparer<Rect32>
        {
            public static RectangleComparer Instance = new RectangleComparer();

            /// <summary>
            /// This matches the region's sort order: top first, then left.
            /// </summary>
            public int Compare(Rect32 a, Rect32 b)
            {
                // Lexical order is Top, Left
                if (a.Y != b.Y)
                    return a.Y.CompareTo(b.Y);
                return a.X.CompareTo(b.X);
            }
        }

        private int SortedInsert(Rect32 rect)
        {
            // An exact top-left match returns a non-negative search result, which becomes negative
            // here. That rectangle is then not inserted, and the existing index is returned.
            var index = ~Rectangles.BinarySearch(0, Rectangles.Count, rect, RectangleComparer.Instance);
            if (index < 0)
                return ~index;

            Rectangles.Insert(index, rect);
            return index;
        }

        #endregion

        /// <summary>
        /// Enumerates rectangles of the this region.
        /// </summary>
        /// <returns>IEnumerable of rect32</returns>
        public IEnumerable<Rect32> EnumRectangles()
        {
            return Rectangles;
        }

        /// <summary>
        /// Converts the specified Region to human-readable form.
        /// </summary>
        /// <returns>String that represents this Region.</returns>
        public override string ToString()
        {
            var rgndata = Rectangles.Count + ": ";
            foreach (var t in Rectangles)
                rgndata += t + " ";
            return rgndata;
        }

        /// <summary>
        /// A growable array that exposes its backing store, so the region can change elements in
        /// place. Entries at or past Count are not part of the list.
        /// </summary>
        class DynamicArray<T> : IList<T>
        {
            private T[] _Array;

            public DynamicArray()
            {
                // The starting capacity is 8. When full, Insert grows it by half, with a minimum
                // step of 1, so 8 grows to 12.
                _Array = new T[8];
            }

            public DynamicArray(T[] array, int count)
            {
                _Array = array;
                Count = count;
            }

            public T[] Array { get { return _Array; } }

            public int Count { get; private set; }

            [Conditional("DEBUG")]
            private void Assert(bool condition)
            {
                if (!condition)
                    throw new ArgumentException();
            }

            public int BinarySearch(int index, int length, T value)
            {
                // An empty range gives the complement of the insertion point, the same form
                // Array.BinarySearch uses.
                if (length == 0)
                    return ~index;
                return System.Array.BinarySearch(_Array, index, length, value);
            }

            public int BinarySearch(int index, int length, T value, IComparer<T> comparer)
            {
                if (length == 0)
                    return ~index;
                return System.Array.BinarySearch(_Array, index, length, value, comparer);
            }

            public int IndexOf(T item)
            {
                // The search covers the whole backing array, so matches beyond Count are filtered
                // out.
                var index = System.Array.IndexOf(Array, item);
                return index < Count ? index : -1;
            }

            public void Insert(int index, T item)
            {
                if (Array.Length == Count)
                    System.Array.Resize(ref _Array, Count + Math.Max((Count >> 1), 1));

                if (index < Count)
                    System.Array.Copy(Array, index, Array, index + 1, Count - index);

                _Array[index] = item;

                Count++;
            }

            public void RemoveAt(int index)
            {
                // Shifting does not clear the old last slot. Only removing the final element
                // resets it to default.
                if (index == Count - 1)
                    Array[index] = default(T);
                else
                    System.Array.Copy(Array, index + 1, Array, index, Count - index - 1);

                Count--;
            }

            public T this[int index]
            {
                get { return Array[index]; }
                set { Array[index] = value; }
            }

            public void Add(T item)
            {
                Insert(Count, item);
            }

            public void Clear()
            {
                // The cleared slots are reset, so no old entries stay in the array.
                System.Array.Clear(Array, 0, Count);
                Count = 0;
            }

            public bool Contains(T item)
            {
                var index = System.Array.IndexOf(Array, item);
                return index >= 0 && index < Count;
            }

            public void CopyTo(T[] array, int arrayIndex)
            {
                System.Array.Copy(Array, 0, array, arrayIndex, Count);
            }

            public bool IsReadOnly
            {
                get { return false; }
            }

            public bool Remove(T item)
            {
                var index = IndexOf(item);
                if (index >= 0)
                {
                    RemoveAt(index);
                    return true;
                }
                return false;
            }

            public IEnumerator<T> GetEnumerator()
            {
                for (var i = 0; i < Count; i++)
                {
                    yield return Array[i];
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
