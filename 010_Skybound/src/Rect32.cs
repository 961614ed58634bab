/*
 * Rect32 is a mutable integer rectangle value type that stores only X, Y, Width and Height; Right
 * and Bottom are always derived as X + Width and Y + Height. Most mutating methods (Deflate,
 * Inflate, Intersect, Align, Normalize) compute the result through their *Copy counterpart or
 * FromLTRB and then assign it to this, so the copy variant holds the real arithmetic. Edge setters
 * (Left, Top, Right, Bottom) keep the opposite edge fixed, while Location, Offset and the Center
 * setters move the whole rectangle without resizing it. ToString writes labelled fields that
 * TryParse can read back, and RectD conversions link it to the double-precision rectangle.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Skybound
{
	/// <summary>
	/// Represents the location and size of an rectangle with 32 bit integer accuracy
	/// </summary>
    [Serializable, System.Diagnostics.DebuggerStepThrough]
        public struct Rect32 : IEquatable<Rect32>
    {
        #region Private Fields

        /// <summary>
        /// Nothing constrains these fields, so Width and Height may be negative; Normalize is the
        /// only method here that turns such a rectangle back into positive size.
        /// </summary>
        private int _X;
        private int _Y;
        private int _Width;
        private int _Height;

        #endregion

        /// <summary>
        /// No validation: negative or overflowing sizes are stored as given.
        /// </summary>
        public Rect32(int x, int y, int width, int height)
        {
            _X = x;
            _Y = y;
            _Width = width;
            _Height = height;
        }
        public Rect32(Point32 location, Size32 size)
        {
            _X = location.X;
            _Y = location.Y;
            _Width = size.Width;
            _Height = size.Height;
        }

        /// <summary>
        /// Converts edges to size: FromLTRB(10, 20, 50, 80) gives X=10, Y=20, Width=40, Height=60.
        /// If right &lt; left, the width comes out negative rather than swapped.
        /// </summary>
        public static Rect32 FromLTRB(int left, int top, int right, int bottom)
        {
            return new Rect32(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Default struct value with all four fields zero; IntersectCopy returns it for disjoint
        /// rectangles and TryParse leaves it in result on failure.
        /// </summary>
        public readonly static Rect32 Empty = new Rect32();


        #region Public Properties

        /// <summary>
        /// Gets or sets the x-axis coordinate of the upper-left corner of this <see cref="Rect32"/>.
        /// </summary>
        public int X
        {
            get { return _X; }
            set { _X = value; }
        }

        /// <summary>
        /// Gets or sets the y-axis coordinate of the upper-left corner of this <see cref="Rect32"/>.
        /// </summary>
        public int Y
        {
            get { return _Y; }
            set { _Y = value; }
        }

        /// <summary>
        /// Gets or sets the width of this <see cref="Rect32"/>.
        /// </summary>
        public int Width
        {
            get { return _Width; }
            set { _Width = value; }
        }

        /// <summary>
        /// Gets or sets the height of this <see cref="Rect32"/>.
        /// </summary>
        public int Height
        {
            get { return _Height; }
            set { _Height = value; }
        }


        #endregion

        #region Browsable(false) Properties

        /// <summary>
        /// Gets or sets the location of the upper-left corner of this Rect32.
        /// </summary>
        [Browsable(false)]
        public Point32 Location
        {
            get { return new Point32(_X, _Y); }
            set
            {
                _X = value.X;
                _Y = value.Y;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="Size32"/> of this Rect32.
        /// </summary>
        [Browsable(false)]
        public Size32 Size
        {
            get { return new Size32(_Width, _Height); }
            set
            {
                _Width = value.Width;
                _Height = value.Height;
            }
        }

        /// <summary>
        /// Gets or sets the left coordinate of this <see cref="Rect32"/>.
        /// </summary>
        [Browsable(false)]
        public int Left
        {
            // Keeps the right edge fixed: with X=10, Width=40 (Right=50), setting Left=15 gives
            // diff=5, X=15, Width=35, so Right stays 50.
            get { return _X; }
            set
            {
                var diff = value - Left;
                _X = value;
                _Width -= diff;
            }
        }

        /// <summary>
        /// Gets or sets the top coordinate of this <see cref="Rect32"/>.
        /// </summary>
        [Browsable(false)]
        public int Top
        {
            // Keeps the bottom edge fixed by the same rule as Left, shrinking Height when Top
            // moves down.
            get { return _Y; }
            set
            {
                var diff = value - Top;
                _Y = value;
                _Height -= diff;
            }
        }

        /// <summary>
        /// Gets or sets the right coordinate of this <see cref="Rect32"/>.
        /// </summary>
        [Browsable(false)]
        public int Right
        {
            // The setter changes only Width, keeping X: with X=10, Width=40, setting Right=60 adds
            // 10, giving Width=50.
            get { return _X + _Width; }
            set { _Width += (value - Right); }
        }

        /// <summary>
        /// Gets or sets the bottom coordinate of this <see cref="Rect32"/>.
        /// </summary>
        [Browsable(false)]
        public int Bottom
        {
            // The setter changes only Height, keeping Y, mirroring Right.
            get { return _Y + _Height; }
            set
            {
                _Height += (value - Bottom);
            }
        }

        /// <summary>
        /// Tests whether <see cref="Width"/> or <see cref="Height"/> are 0.
        /// </summary>
        [Browsable(false)]
        public bool IsEmpty
        {
            // A negative size is neither empty nor has area: Width=-5, Height=3 makes IsEmpty
            // false and HasArea false.
            get { return _Width == 0 || _Height == 0; }
        }
        /// <summary>
        /// Tests whether <see cref="Width"/> and <see cref="Height"/> are both greater than 0.
        /// </summary>
        [Browsable(false)]
        public bool HasArea
        {
            get { return _Width > 0 && _Height > 0; }
        }

        /// <summary>
        /// Unlike Location, which moves the rectangle, this setter goes through the Left and Top
        /// setters, so the right-bottom corner stays where it was and the size changes.
        /// </summary>
        [Browsable(false)]
        public Point32 LeftTop
        {
            get { return new Point32(_X, _Y); }
            set
            {
                Left = value.X;
                Top = value.Y;
            }
        }

        /// <summary>
        /// Right keeps X and Top keeps Bottom, so the left-bottom corner stays fixed.
        /// </summary>
        [Browsable(false)]
        public Point32 RightTop
        {
            get { return new Point32(Right, Top); }
            set
            {
                Right = value.X;
                Top = value.Y;
            }
        }
        /// <summary>
        /// Left keeps Right and Bottom keeps Y, so the right-top corner stays fixed.
        /// </summary>
        [Browsable(false)]
        public Point32 LeftBottom
        {
            get { return new Point32(Left, Bottom); }
            set
            {
                Left = value.X;
                Bottom = value.Y;
            }
        }
        /// <summary>
        /// Both setters change only the size, so X and Y stay unchanged.
        /// </summary>
        [Browsable(false)]
        public Point32 RightBottom
        {
            get { return new Point32(Right, Bottom); }
            set
            {
                Right = value.X;
                Bottom = value.Y;
            }
        }

        [Browsable(false)]
        public int CenterX
        {
            // Integer division truncates toward zero: X=0, Width=5 gives CenterX=2. The setter
            // subtracts the same half width, so reading CenterX after setting it returns the value
            // set, and Width is unchanged.
            get { return _X + (_Width / 2); }
            set { _X = value - (_Width / 2); }
        }
        [Browsable(false)]
        public int CenterY
        {
            get { return _Y + (_Height / 2); }
            set { _Y = value - (_Height / 2); }
        }
        [Browsable(false)]
        public Point32 CenterPoint
        {
            // The same truncated half-size rule as CenterX and CenterY, applied to both axes at
            // once.
            get { return new Point32(_X + (_Width / 2), _Y + (_Height / 2)); }
            set
            {
                _X = value.X - Width / 2;
                _Y = value.Y - Height / 2;
            }
        }


        #endregion

        #region Equality and Comparison

        /// <summary>
        /// Indicates whether this instance and a specified object are equal.
        /// </summary>
        /// <param name="obj">Another object to compare to.</param>
        /// <returns>True if <paramref name="obj"/> and this instance are the same type and represent
        /// the same value; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // Null or any other type fails the is test, so the method returns false instead of
            // throwing.
            if (!(obj is Rect32))
            {
                return false;
            }
            return Equals((Rect32)obj);
        }

        /// <summary>
        /// Indicates whether this instance and a specified <see cref="Rect32"/> are equal.
        /// </summary>
        /// <param name="other">Another <see cref=" Rect32"/> to compare to.</param>
        /// <returns>True if <paramref name="other"/> and this instance represent
        /// the same value; otherwise, false.</returns>
        public bool Equals(Rect32 other)
        {
            return _X == other._X && _Y == other._Y && _Width == other._Width && _Height == other._Height;
        }

        /// <summary>
        /// Tests whether two Rect32 objects hold equivalent values.
        /// </summary>
        /// <param name="left">The Rect32 to the left of equivalency operator.</param>
        /// <param name="right">The Rect32 to the right of equivalency operator.</param>
        public static bool operator ==(Rect32 left, Rect32 right)
        {
            // The operators repeat the field comparison instead of calling Equals, so any added
            // field must be added to all three.
            return left._X == right._X && left._Y == right._Y && left._Width == right._Width && left._Height == right._Height;
        }

        /// <summary>
        /// Tests whether two Rect32 objects hold different values.
        /// </summary>
        /// <param name="left">The Rect32 to the left of equivalency operator.</param>
        /// <param name="right">The Rect32 to the right of equivalency operator.</param>
        public static bool operator !=(Rect32 left, Rect32 right)
        {
            return left._X != right._X || left._Y != right._Y || left._Width != right._Width || left._Height != right._Height;
        }

        /// <summary>
        /// Returns the hash code for this <see cref="Rect32"/>.
        /// </summary>
        public override int GetHashCode()
        {
            // X is XORed with Y rotated left 13 bits, Width rotated 26 and Height rotated 7 (each
            // shift pair adds to 32), so equal rectangles hash equally and swapping two fields
            // usually changes the hash.
            return X ^ (Y << 13 | (int)((uint)Y >> 19)) ^ (Width << 26 | (int)((uint)Width >> 6)) ^ (Height << 7 | (int)((uint)Height >> 25));
        }

        #endregion

        /// <summary>
        /// Add (modifies) left, top, right and bottom.
        /// </summary>
        public void AddLTRB(int left, int top, int right, int bottom)
        {
            // Each argument is added to one edge: (10,10,40,40) with AddLTRB(2,3,4,5) yields edges
            // 12,13,54,55, that is (12,13,42,42). Positive left or top shrink the rectangle;
            // positive right or bottom grow it.
            this = FromLTRB(Left + left, Top + top, Right + right, Bottom + bottom);
        }
        /// <summary>
        /// Add (returns copy) left, top, right and bottom.
        /// </summary>
        public Rect32 AddLTRBCopy(int left, int top, int right, int bottom)
        {
            return FromLTRB(Left + left, Top + top, Right + right, Bottom + bottom);
        }
        /// <summary>
        /// AddLTRB (modifies) uses same  values for leftTop and rightBottom.
        /// </summary>
        public void AddLTRB(int leftTop, int rightBottom)
        {
            // The first value shifts both left and top edges, the second shifts both right and
            // bottom edges.
            this = FromLTRB(Left + leftTop, Top + leftTop, Right + rightBottom, Bottom + rightBottom);
        }

        /// <summary>
        /// AddLTRB (returns copy) uses same values for leftTop and rightBottom.
        /// </summary>
        public Rect32 AddLTRBCopy(int leftTop, int rightBottom)
        {
            return FromLTRB(Left + leftTop, Top + leftTop, Right + rightBottom, Bottom + rightBottom);
        }

        /// <summary>
        /// Shrinks both opposite sides, so Width falls by 2 * leftRight and Height by 2 *
        /// topBottom.
        /// </summary>
        public void Deflate(int leftRight, int topBottom)
        {
            this = DeflateCopy(leftRight, topBottom);
        }
        public void Deflate(Size32 size)
        {
            this = DeflateCopy(size.Width, size.Height);
        }

        /// <summary>
        /// Works through the edge setters, each keeping its opposite edge: (0,0,100,50) with
        /// Deflate(5,5,10,10) becomes (5,5,85,35), matching DeflateCopy with the same arguments.
        /// </summary>
        public void Deflate(int left, int top, int right, int bottom)
        {
            Left += left;
            Top += top;
            Right -= right;
            Bottom -= bottom;
        }
        public Rect32 DeflateCopy(int leftRight, int topBottom)
        {
            // (0,0,100,50) with DeflateCopy(5,10) gives edges 5,10,95,40, that is (5,10,90,30);
            // amounts larger than half the size give negative sizes.
            return FromLTRB(Left + leftRight, Top + topBottom, Right - leftRight, Bottom - topBottom);
        }
        public Rect32 DeflateCopy(Size32 size)
        {
            return DeflateCopy(size.Width, size.Height);
        }

        public Rect32 DeflateCopy(int left, int top, int right, int bottom)
        {
            return FromLTRB(Left + left, Top + top, Right - right, Bottom - bottom);
        }

        public Rect32 DeflateCopy(Padding32 padding)
        {
            // The origin moves by padding.Left and padding.Top, and the size shrinks by
            // padding.Horizontal and padding.Vertical.
            return new Rect32(_X + padding.Left, _Y + padding.Top, _Width - padding.Horizontal, _Height - padding.Vertical);
        }

        /// <summary>
        /// Grows every side by the same amount, so each dimension grows by 2 * all.
        /// </summary>
        public void Inflate(int all)
        {
            this = InflateCopy(all, all);
        }
        public void Inflate(int leftRight, int topBottom)
        {
            this = InflateCopy(leftRight, topBottom);
        }
        public void Inflate(Size32 size)
        {
            this = InflateCopy(size.Width, size.Height);
        }
        public void Inflate(int left, int top, int right, int bottom)
        {
            this = InflateCopy(left, top, right, bottom);
        }
        public Rect32 InflateCopy(int all)
        {
            return InflateCopy(all, all);
        }
        public Rect32 InflateCopy(int leftRight, int topBottom)
        {
            // (10,10,20,20) with InflateCopy(2,3) gives (8,7,24,26); negative amounts shrink the
            // rectangle.
            return new Rect32(this.X - leftRight, this.Y - topBottom, this.Width + 2 * leftRight, this.Height + 2 * topBottom);
        }
        public Rect32 InflateCopy(Size32 size)
        {
            return InflateCopy(size.Width, size.Height);
        }
        public Rect32 InflateCopy(int left, int top, int right, int bottom)
        {
            // Each side moves outward by its own amount; the size grows by left + right and top +
            // bottom.
            return FromLTRB(Left - left, Top - top, Right + right, Bottom + bottom);
        }
        public Rect32 InflateCopy(Padding32 padding)
        {
            return new Rect32(_X - padding.Left, _Y - padding.Top, _Width + padding.Horizontal, _Height + padding.Vertical);
        }
        public void Offset(int x, int y)
        {
            // Moves the origin only; Width and Height are unchanged.
            this.X += x;
            this.Y += y;
        }
        public void Offset(Point32 amount)
        {
            this.X += amount.X;
            this.Y += amount.Y;
        }
        public Rect32 OffsetCopy(int x, int y)
        {
            return new Rect32(_X + x, _Y + y, _Width, _Height);
        }
        public Rect32 OffsetCopy(Point32 amount)
        {
            return new Rect32(_X + amount.X, _Y + amount.Y, _Width, _Height);
        }
        public Rect32 ScaleCopy(int factor)
        {
            // Multiplies the position as well as the size, so it scales about (0,0) and not about
            // the rectangle's centre: (2,3,4,5) times 2 gives (4,6,8,10).
            return new Rect32(_X * factor, _Y * factor, _Width * factor, _Height * factor);
        }
        public Rect32 SetHeightCopy(int height)
        {
            // Because Rect32 is a struct, result is a separate copy and this instance keeps its
            // height.
            var result = this;
            result.Height = height;
            return result;
        }

        public Rect32 SetWidthCopy(int width)
        {
            var result = this;
            result.Width = width;
            return result;
        }

        public bool Contains(int x, int y)
        {
            // Half-open test: the left and top edges are inside, the right and bottom edges are
            // not. For (0,0,10,10), (9,9) is contained and (10,0) is not; a zero or negative size
            // contains no point.
            return this.X <= x && x < this.X + this.Width && this.Y <= y && y < this.Y + this.Height;
        }
        public bool Contains(Point32 pt)
        {
            return Contains(pt.X, pt.Y);
        }
        public bool Contains(Rect32 rect)
        {
            // Edge comparisons are inclusive, so a rectangle contains an equal rectangle and a
            // zero-size rectangle lying on its right or bottom edge.
            return (this.X <= rect.X) && ((rect.X + rect.Width) <= (this.X + this.Width)) && (this.Y <= rect.Y) && ((rect.Y + rect.Height) <= (this.Y + this.Height));
        }
        public void Intersect(Rect32 with)
        {
            this = IntersectCopy(with);
        }
        public Rect32 IntersectCopy(Rect32 with)
        {
            // Overlap is the larger of the two left and top edges and the smaller of the two right
            // and bottom edges.
            int left = Math.Max(this.X, with.X);
            int right = Math.Min(this.X + this.Width, with.X + with.Width);
            int top = Math.Max(this.Y, with.Y);
            int bottom = Math.Min(this.Y + this.Height, with.Y + with.Height);
            // Only a strict gap yields Empty; rectangles that merely touch, such as (0,0,10,10)
            // and (10,0,5,5), give the zero-width (10,0,0,5), which IsEmpty reports as empty.
            if ((right < left) || (bottom < top))
            {
                return Empty;
            }
            return Rect32.FromLTRB(left, top, right, bottom);
        }
        public bool IntersectsWith(Rect32 rect)
        {
            // Uses strict comparisons, so touching edges return false here even though
            // IntersectCopy returns a zero-size rectangle for them.
            return ((rect.X < (this.X + this.Width)) && (this.X < (rect.X + rect.Width))) && ((rect.Y < (this.Y + this.Height)) && (this.Y < (rect.Y + rect.Height)));
        }
        public void Union(Rect32 with)
        {
            // Bounding box of both rectangles; empty inputs are not skipped, so uniting with Empty
            // stretches the result to include (0,0).
            this = FromLTRB(Math.Min(this.X, with.X), Math.Min(this.Y, with.Y), Math.Max(this.X + this.Width, with.X + with.Width), Math.Max(this.Y + this.Height, with.Y + with.Height));
        }

        public Rect32 UnionCopy(Rect32 with)
        {
            return FromLTRB(Math.Min(this.X, with.X), Math.Min(this.Y, with.Y), Math.Max(this.X + this.Width, with.X + with.Width), Math.Max(this.Y + this.Height, with.Y + with.Height));
        }
        public void Align(Size32 newSize, RectAlignment alignment)
        {
            // Vertical placement is chosen first: middle centres within the old height, bottom
            // keeps the old Bottom, and any other alignment keeps Y.
            if (alignment.IsMiddle())
            {
                _Y += (Height - newSize.Height) / 2;
            }
            else if (alignment.IsBottom())
            {
                _Y = Bottom - newSize.Height;
            }

            // Horizontal placement follows the same pattern. Width and Height are assigned only at
            // the end, so Bottom and Right above still read the old size.
            if (alignment.IsCenter())
            {
                _X += (Width - newSize.Width) / 2;
            }
            else if (alignment.IsRight())
            {
                _X = Right - newSize.Width;
            }

            // Example: (0,0,100,50) aligned to size (20,10) middle-centre gives Y=(50-10)/2=20,
            // X=(100-20)/2=40, so (40,20,20,10).
            _Width = newSize.Width;
            _Height = newSize.Height;
        }

        public Rect32 AlignCopy(Size32 sizeOfCopy, RectAlignment alignment)
        {
            var result = this;
            result.Align(sizeOfCopy, alignment);
            return result;
        }


        public void Normalize()
        {
            // Flips a negative extent while covering the same span: X=10, Width=-4 becomes X=6,
            // Width=4.
            if (Width < 0)
            {
                this.X += Width;
                this.Width = -Width;
            }
            if (Height < 0)
            {
                this.Y += Height;
                this.Height = -Height;
            }
        }

        public Rect32 NormalizeCopy()
        {
            var result = this;
            result.Normalize();
            return result;
        }

        public Rect32 AnimateCopy(Rect32 finalRect, double progress)
        {
            // Equal rectangles are returned unchanged without computing anything.
            if (this == finalRect)
            {
                return this;
            }
            // Each field moves linearly by progress, with the step truncated toward zero: X from 0
            // to 10 at progress 0.25 gives (int)2.5 = 2. Progress 0 returns the start values and 1
            // the final ones; values outside 0 to 1 extrapolate.
            return new Rect32(_X + (int)((finalRect.X - _X) * progress), _Y + (int)((finalRect.Y - _Y) * progress), _Width + (int)((finalRect.Width - _Width) * progress), _Height + (int)((finalRect.Height - _Height) * progress));
        }

        public static implicit operator RectD(Rect32 rect)
        {
            // Widening, so every int is exactly representable as a double.
            return rect.ToRectD();
        }
        public static explicit operator Rect32(RectD rectD)
        {
            // Casting truncates toward zero: 1.9 becomes 1 and -1.9 becomes -1.
            return new Rect32((int)rectD.X, (int)rectD.Y, (int)rectD.Width, (int)rectD.Height);
        }


        public RectD ToRectD()
        {
            return new RectD(_X, _Y, _Width, _Height);
        }

        /// <summary>
        /// Converts the size of this <see cref="Rect32"/> to a user-friendly string representation.
        /// </summary>
        public override string ToString()
        {
            // Uses the current culture; the labelled form is the one TryParse strips labels from.
            return $"X={X} Y={Y} Width={Width} Height={Height}";
        }
        /// <summary>
        /// Converts the size of this <see cref="Rect32"/> to a user-friendly string representation
        /// using invariant culture.
        /// </summary>
        public string ToStringInvariant()
        {
            return $"X={X.ToString(CultureInfo.InvariantCulture)} Y={Y.ToString(CultureInfo.InvariantCulture)} Width={Width.ToString(CultureInfo.InvariantCulture)} Height={Height.ToString(CultureInfo.InvariantCulture)}";
        }


        /// <summary>
        /// Whitespace that separates the four fields when parsing; runs of separators are collapsed
        /// by RemoveEmptyEntries.
        /// </summary>
        static readonly char[] SeparatorChars = new[] { ' ', '\n', '\r', '\t' };


        public static bool TryParse(string str, out Rect32 result)
        {
            // Parses with the current culture and NumberStyles.Float.
            return TryParse(str, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        public static bool TryParseInvariant(string str, out Rect32 result)
        {
            return TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        public static bool TryParse(string str, NumberStyles style, IFormatProvider provider, out Rect32 result)
        {
            // The out parameter must be assigned before any return, so failure always leaves
            // Empty.
            result = Empty;
            if (string.IsNullOrEmpty(str))
            {
                result = Empty;
                return false;
            }

            // Exactly four tokens are needed, so "X = 10 ..." with spaces around the equals sign
            // splits into too many tokens and fails.
            var parts = str.Split(SeparatorChars, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
            {
                return false;
            }

            for (var i = 0; i < parts.Length; i++)
            {
                // Labels are optional and matched without regard to case, but they are only
                // stripped, never used to place values: tokens are always read in order as X, Y,
                // Width, Height, so "Y=2 X=1 Width=3 Height=4" sets X to 2.
                if (parts[i].StartsWith("X=", StringComparison.OrdinalIgnoreCase))
                {
                    parts[i] = parts[i].Substring("X=".Length);
                }
                else if (parts[i].StartsWith("Y=", StringComparison.OrdinalIgnoreCase))
                {
                    parts[i] = parts[i].Substring("Y=".Length);
                }
                else if (parts[i].StartsWith("Width=", StringComparison.OrdinalIgnoreCase))
                {
                    parts[i] = parts[i].Substring("Width=".Length);
                }
                else if (parts[i].StartsWith("Height=", StringComparison.OrdinalIgnoreCase))
                {
                    parts[i] = parts[i].Substring("Height=".Length);
                }
            }

            int x;
            int y;
            int width;
            int height;
            // Stops at the first field that fails, leaving result as Empty.
            if (!int.TryParse(parts[0], style, provider, out x))
            {
                return false;
            }
            if (!int.TryParse(parts[1], style, provider, out y))
            {
                return false;
            }
            if (!int.TryParse(parts[2], style, provider, out width))
            {
                return false;
            }
            if (!int.TryParse(parts[3], style, provider, out height))
            {
                return false;
            }
            // Example: "X=10 Y=20 Width=30 Height=40" and "10 20 30 40" both produce
            // (10,20,30,40).
            result = new Rect32(x, y, width, height);
            return true;
        }


        public static Rect32 Parse(string str)
        {
            Rect32 result;
            if (!TryParse(str, out result))
            {
                // Null, empty or malformed input all end here as a FormatException.
                throw new FormatException("Input string was not in a correct format.");
            }
            return result;
        }
        public static Rect32 ParseInvariant(string str)
        {
            // Pairs with ToStringInvariant for culture-independent round-tripping.
            Rect32 result;
            if (!TryParseInvariant(str, out result))
            {
                throw new FormatException("Input string was not in a correct format.");
            }
            return result;
        }

        /// <summary>
        /// Lets the caller choose both the number style and the culture; failures throw
        /// FormatException as in the other Parse methods.
        /// </summary>
        public static Rect32 Parse(string str, NumberStyles style, IFormatProvider provider)
        {
            Rect32 result;
            if (!TryParse(str, style, provider, out result))
            {
                throw new FormatException("Input string was not in a correct format.");
            }
            return result;
        }
    }



}
