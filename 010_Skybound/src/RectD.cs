using System;
using System.ComponentModel;
using System.Globalization;

namespace Skybound
{

    /// <summary>
    /// Represents the location and size of an rectangle with double precision
    /// </summary>
    [Serializable, System.Diagnostics.DebuggerStepThrough]
        public struct RectD : IEquatable<RectD>
    {
        #region Private Fields

        /// <summary>
        /// Only X, Y, Width and Height are stored. Right, Bottom and the center values are always
        /// derived.
        /// </summary>
        private double _X;
        private double _Y;
        private double _Width;
        private double _Height;

        #endregion

        public RectD(double x, double y, double width, double height)
        {
            _X = x;
            _Y = y;
            _Width = width;
            _Height = height;
        }
        public RectD(PointD location, SizeD size)
        {
            _X = location.X;
            _Y = location.Y;
            _Width = size.Width;
            _Height = size.Height;
        }

        /// <summary>
        /// For example, (1.5, 2, 4, 6.5) gives X=1.5 Y=2 Width=2.5 Height=4.5. If right &lt; left
        /// the width is negative and is not normalized.
        /// </summary>
        public static RectD FromLTRB(double left, double top, double right, double bottom)
        {
            return new RectD(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Default value, with all four fields zero.
        /// </summary>
        public static readonly RectD Empty;


        #region Public Properties

        /// <summary>
        /// Gets or sets x-axis coordinate of the upper-left corner of this <see cref="RectD"/>.
        /// </summary>
        public double X
        {
            get { return _X; }
            set { _X = value; }
        }

        /// <summary>
        /// Gets or sets the y-axis coordinate of the upper-left corner of this <see cref="RectD"/>.
        /// </summary>
        public double Y
        {
            get { return _Y; }
            set { _Y = value; }
        }

        /// <summary>
        /// Gets or sets the width of this <see cref="RectD"/>.
        /// </summary>
        public double Width
        {
            get { return _Width; }
            set { _Width = value; }
        }

        /// <summary>
        /// Gets or sets the height of this <see cref="RectD"/>.
        /// </summary>
        public double Height
        {
            get { return _Height; }
            set { _Height = value; }
        }


        #endregion

        #region Browsable(false) Properties

        /// <summary>
        /// Gets or sets the location of the upper-left corner of this <see cref="RectD"/>.
        /// </summary>
        [Browsable(false)]
        public PointD Location
        {
            get { return new PointD(_X, _Y); }
            set
            {
                _X = value.X;
                _Y = value.Y;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="SizeD"/> of this <see cref="RectD"/>.
        /// </summary>
        [Browsable(false)]
        public SizeD Size
        {
            get { return new SizeD(_Width, _Height); }
            set
            {
                _Width = value.Width;
                _Height = value.Height;
            }
        }

        /// <summary>
        /// Gets or sets the left coordinate of this <see cref="RectD"/>.
        /// </summary>
        [Browsable(false)]
        public double Left
        {
            get { return _X; }
            set
            {
                // The difference is taken before _X changes, so Right stays fixed: Left 1.0 to 1.5
                // with Width 4 gives Width 3.5.
                var diff = value - Left;
                _X = value;
                _Width -= diff;
            }
        }

        /// <summary>
        /// Gets or sets the top coordinate of this <see cref="RectD"/>.
        /// </summary>
        [Browsable(false)]
        public double Top
        {
            get { return _Y; }
            set
            {
                // The difference is read first, so Bottom stays fixed while Top moves.
                var diff = value - Top;
                _Y = value;
                _Height -= diff;
            }
        }

        /// <summary>
        /// Gets or sets the right coordinate of this <see cref="RectD"/>.
        /// </summary>
        [Browsable(false)]
        public double Right
        {
            get { return _X + _Width; }
            // Only the width changes; the left edge stays put.
            set { _Width += (value - Right); }
        }

        /// <summary>
        /// Gets or sets the bottom coordinate of this <see cref="RectD"/>.
        /// </summary>
        [Browsable(false)]
        public double Bottom
        {
            get { return _Y + _Height; }
            set
            {
                // Only the height changes; Y stays put.
                _Height += (value - Bottom);
            }
        }

        /// <summary>
        /// Tests whether <see cref="Width"/> or <see cref="Height"/> are 0.
        /// </summary>
        [Browsable(false)]
        public bool IsEmpty
        {
            // Exact comparison with zero, so a width like 1e-12 is not empty.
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

        [Browsable(false)]
        public PointD LeftTop
        {
            get { return new PointD(_X, _Y); }
            set
            {
                // Goes through the Left and Top setters, so the opposite corner stays fixed and
                // the size changes, unlike Location.
                Left = value.X;
                Top = value.Y;
            }
        }

        [Browsable(false)]
        public PointD RightTop
        {
            get { return new PointD(Right, Top); }
            set
            {
                Right = value.X;
                Top = value.Y;
            }
        }
        [Browsable(false)]
        public PointD LeftBottom
        {
            get { return new PointD(Left, Bottom); }
            set
            {
                Left = value.X;
                Bottom = value.Y;
            }
        }
        [Browsable(false)]
        public PointD RightBottom
        {
            get { return new PointD(Right, Bottom); }
            set
            {
                Right = value.X;
                Bottom = value.Y;
            }
        }

        [Browsable(false)]
        public double CenterX
        {
            get { return _X + (_Width / 2); }
            // Exact half with no rounding, so setting then reading round-trips apart from
            // floating-point error.
            set { _X = value - (_Width / 2); }
        }
        [Browsable(false)]
        public double CenterY
        {
            get { return _Y + (_Height / 2); }
            set { _Y = value - (_Height / 2); }
        }
        [Browsable(false)]
        public PointD CenterPoint
        {
            get { return new PointD(_X + (_Width / 2), _Y + (_Height / 2)); }
            set
            {
                _X = value.X - Width / 2;
                _Y = value.Y - Height / 2;
            }
        }

        public double TruncatedCenterX
        {
            // Truncates toward zero, not down: a center of -2.5 gives -2 and 2.5 gives 2.
            get { return Math.Truncate(_X + _Width / 2); }

        }

        public double TruncatedCenterY
        {
            get { return Math.Truncate(_Y + _Height / 2); }
        }

        public PointD TruncatedCenterPoint
        {
            get { return new PointD(TruncatedCenterX, TruncatedCenterY); }
        }


        public double HalfHeight
        {
            get { return _Height / 2; }
        }

        public double HalfWidth
        {
            get { return _Width / 2; }
        }

        public double TruncatedHalfHeight
        {
            // Truncates toward zero; Height 5 gives 2.
            get { return Math.Truncate(_Height / 2); }
        }
        public double TruncatedHalfWidth
        {
            get { return Math.Truncate(_Width / 2); }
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
            if (!(obj is RectD))
            {
                return false;
            }
            return Equals((RectD)obj);
        }

        /// <summary>
        /// Indicates whether this instance and a specified <see cref="RectD"/> are equal.
        /// </summary>
        /// <param name="other">Another <see cref=" RectD"/> to compare to.</param>
        /// <returns>True if <paramref name="other"/> and this instance represent
        /// the same value; otherwise, false.</returns>
        public bool Equals(RectD other)
        {
            // Exact floating-point comparison, so values differing only by rounding error are
            // unequal.
            return _X == other._X && _Y == other._Y && _Width == other._Width && _Height == other._Height;
        }

        /// <summary>
        /// Tests whether two RectD objects hold equivalent values.
        /// </summary>
        /// <param name="left">The RectD to the left of equivalency operator.</param>
        /// <param name="right">The RectD to the right of equivalency operator.</param>
        public static bool operator ==(RectD left, RectD right)
        {
            return left._X == right._X && left._Y == right._Y && left._Width == right._Width && left._Height == right._Height;
        }

        /// <summary>
        /// Tests whether two RectD objects hold different values.
        /// </summary>
        /// <param name="left">The RectD to the left of equivalency operator.</param>
        /// <param name="right">The RectD to the right of equivalency operator.</param>
        public static bool operator !=(RectD left, RectD right)
        {
            return left._X != right._X || left._Y != right._Y || left._Width != right._Width || left._Height != right._Height;
        }

        /// <summary>
        /// Returns the hash code for this <see cref="RectD"/>.
        /// </summary>
        public override int GetHashCode()
        {
            // Each value is cast to uint, dropping the fraction, so rectangles differing only in
            // fractions share a hash. Equal rectangles still always hash alike.
            return (int)(uint)X ^ ((int)(uint)Y << 13 | (int)((uint)Y >> 19)) ^ ((int)(uint)Width << 26 | (int)((uint)Width >> 6)) ^ ((int)(uint)Height << 7 | (int)((uint)Height >> 25));
        }

        #endregion

        public void AddLTRB(double left, double top, double right, double bottom)
        {
            // Each argument is added to its own edge. Positive left or top shrinks the rectangle,
            // positive right or bottom grows it.
            this = RectD.FromLTRB(Left + left, Top + top, Right + right, Bottom + bottom);
        }
        public RectD AddLTRBCopy(double left, double top, double right, double bottom)
        {
            return RectD.FromLTRB(Left + left, Top + top, Right + right, Bottom + bottom);
        }
        public void AddLTRB(double leftTop, double rightBottom)
        {
            this = RectD.FromLTRB(Left + leftTop, Top + leftTop, Right + rightBottom, Bottom + rightBottom);
        }

        public RectD AddLTRBCopy(double leftTop, double rightBottom)
        {
            return RectD.FromLTRB(Left + leftTop, Top + leftTop, Right + rightBottom, Bottom + rightBottom);
        }

        public void Deflate(double leftRight, double topBottom)
        {
            this = DeflateCopy(leftRight, topBottom);
        }
        public void Deflate(SizeD size)
        {
            this = DeflateCopy(size.Width, size.Height);
        }

        public void Deflate(double left, double top, double right, double bottom)
        {
            // Left and Top keep the far edges fixed, so each side moves inward by exactly its own
            // amount, the same as DeflateCopy.
            Left += left;
            Top += top;
            Right -= right;
            Bottom -= bottom;
        }
        public RectD DeflateCopy(double leftRight, double topBottom)
        {
            // Each size shrinks by twice the amount and is not clamped, so large amounts give
            // negative sizes.
            return RectD.FromLTRB(Left + leftRight, Top + topBottom, Right - leftRight, Bottom - topBottom);
        }
        public RectD DeflateCopy(SizeD size)
        {
            return DeflateCopy(size.Width, size.Height);
        }

        public RectD DeflateCopy(double left, double top, double right, double bottom)
        {
            return RectD.FromLTRB(Left + left, Top + top, Right - right, Bottom - bottom);
        }

        public RectD DeflateCopy(PaddingD padding)
        {
            return new RectD(_X + padding.Left, _Y + padding.Top, _Width - padding.Horizontal, _Height - padding.Vertical);
        }

        public void Inflate(double all)
        {
            this = InflateCopy(all, all);
        }
        public void Inflate(double leftRight, double topBottom)
        {
            this = InflateCopy(leftRight, topBottom);
        }
        public void Inflate(SizeD size)
        {
            this = InflateCopy(size.Width, size.Height);
        }
        public void Inflate(double left, double top, double right, double bottom)
        {
            this = InflateCopy(left, top, right, bottom);
        }
        public RectD InflateCopy(double all)
        {
            return InflateCopy(all, all);
        }
        public RectD InflateCopy(double leftRight, double topBottom)
        {
            // Grows on both sides. (1,1,2,2) inflated by (0.5,0.25) gives (0.5,0.75,3,2.5).
            return new RectD(this.X - leftRight, this.Y - topBottom, this.Width + 2 * leftRight, this.Height + 2 * topBottom);
        }
        public RectD InflateCopy(SizeD size)
        {
            return InflateCopy(size.Width, size.Height);
        }
        public RectD InflateCopy(double left, double top, double right, double bottom)
        {
            return RectD.FromLTRB(Left - left, Top - top, Right + right, Bottom + bottom);
        }
        public RectD InflateCopy(PaddingD padding)
        {
            return new RectD(_X - padding.Left, _Y - padding.Top, _Width + padding.Horizontal, _Height + padding.Vertical);
        }
        public void Offset(double x, double y)
        {
            this.X += x;
            this.Y += y;
        }
        public void Offset(PointD amount)
        {
            this.X += amount.X;
            this.Y += amount.Y;
        }
        public RoundRectD ToRoundRect(RectRadiusD radius)
        {
            return new RoundRectD(this, radius);
        }
        public RectD OffsetCopy(double x, double y)
        {
            return new RectD(_X + x, _Y + y, _Width, _Height);
        }
        public RectD OffsetCopy(PointD amount)
        {
            return new RectD(_X + amount.X, _Y + amount.Y, _Width, _Height);
        }
        public RectD ScaleCopy(double factor)
        {
            // Scales position as well as size, so the rectangle scales about the origin.
            return new RectD(_X * factor, _Y * factor, _Width * factor, _Height * factor);
        }
        public RectD SetHeightCopy(double height)
        {
            var result = this;
            result.Height = height;
            return result;
        }

        public RectD SetWidthCopy(double width)
        {
            var result = this;
            result.Width = width;
            return result;
        }

        public bool Contains(double x, double y)
        {
            // Half-open: right and bottom edges are excluded, so the point (X+Width, Y) is
            // outside.
            return this.X <= x && x < this.X + this.Width && this.Y <= y && y < this.Y + this.Height;
        }
        public bool Contains(PointD pt)
        {
            return Contains(pt.X, pt.Y);
        }
        public bool Contains(RectD rect)
        {
            // Edges are inclusive, so a rectangle contains itself.
            return (this.X <= rect.X) && ((rect.X + rect.Width) <= (this.X + this.Width)) && (this.Y <= rect.Y) && ((rect.Y + rect.Height) <= (this.Y + this.Height));
        }
        public void Intersect(RectD with)
        {
            this = IntersectCopy(with);
        }
        public RectD IntersectCopy(RectD with)
        {
            double left = Math.Max(this.X, with.X);
            double right = Math.Min(this.X + this.Width, with.X + with.Width);
            double top = Math.Max(this.Y, with.Y);
            double bottom = Math.Min(this.Y + this.Height, with.Y + with.Height);
            // Written with negation so that a NaN edge, for which every comparison is false, also
            // yields Empty. Touching rectangles give a zero-size result.
            if (!(right >= left) || !(bottom >= top))
            {
                return RectD.Empty;
            }
            return RectD.FromLTRB(left, top, right, bottom);
        }
        public bool IntersectsWith(RectD rect)
        {
            // Strict comparisons: touching edges or zero size never intersect.
            return rect.X < X + Width && X < rect.X + rect.Width && rect.Y < Y + Height && Y < rect.Y + rect.Height;
        }
        public void Union(RectD with)
        {
            // Empty rectangles are not skipped, so a union with Empty includes the origin.
            this = RectD.FromLTRB(Math.Min(this.X, with.X), Math.Min(this.Y, with.Y), Math.Max(this.X + this.Width, with.X + with.Width), Math.Max(this.Y + this.Height, with.Y + with.Height));
        }

        public RectD UnionCopy(RectD with)
        {
            return RectD.FromLTRB(Math.Min(this.X, with.X), Math.Min(this.Y, with.Y), Math.Max(this.X + this.Width, with.X + with.Width), Math.Max(this.Y + this.Height, with.Y + with.Height));
        }


        public void Normalize()
        {
            // Flips a negative size. X=3 Width=-1.5 gives X=1.5 Width=1.5.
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

        public RectD NormalizeCopy()
        {
            var result = this;
            result.Normalize();
            return result;
        }

        #region Rounding, Truncating, etc.

        /// <summary>
        /// Rounds the left, top, right and bottom coordinates using Math.Round().
        /// </summary>
        [Browsable(false)]
        public void Round()
        {
            this = RoundCopy();
        }

        /// <summary>
        /// Rounds the left, top, right and bottom coordinates to the nearest 0.5 value.
        /// </summary>
        [Browsable(false)]
        public void Round05()
        {
            this = Round05Copy();
        }

        /// <summary>
        /// Truncates the left, top, right and bottom coordinates using Math.Truncate(value).
        /// </summary>
        [Browsable(false)]
        public void Truncate()
        {
            this = TruncateCopy();
        }

        /// <summary>
        /// Truncates the left, top, right and bottom coordinates and adds 0.5 to each.
        /// </summary>
        [Browsable(false)]
        public void Truncate05()
        {
            this = Truncate05Copy();
        }

        /// <summary>
        /// Adjusts X-Y-Width-Height values to snap to pixel boundaries for the given scale factor.
        /// </summary>
        public void SnapToPixelGrid(float scaleFactor)
        {
            this = SnapToPixelGridCopy(scaleFactor);
        }

        /// <summary>
        /// Returns a copy of this instance with rounded coordinates
        /// and size values.
        /// </summary>
        public RectD RoundCopy()
        {
            // The edges are rounded, not the size, so the width is the gap between rounded edges.
            // X=0.4 Width=1.2 gives Left 0, Right 2 (1.6), Width 2. Math.Round rounds halves to
            // even: 2.5 gives 2 and 3.5 gives 4.
            return FromLTRB(Math.Round(this.Left), Math.Round(this.Top), Math.Round(this.Right), Math.Round(this.Bottom));
        }

        /// <summary>
        /// Returns a copy of this instance with coordinates and values rounded to the nearest 0.5 value.
        /// </summary>
        public RectD Round05Copy()
        {
            // Shifts by 0.5, rounds, and shifts back, landing on the nearest .5 value. 5.6 gives
            // 5.5; 6.1 gives 6.5 (5.6 rounds to 6).
            return FromLTRB(Math.Round(this.Left - 0.5) + 0.5, Math.Round(this.Top - 0.5) + 0.5, Math.Round(this.Right - 0.5) + 0.5, Math.Round(this.Bottom - 0.5) + 0.5);
        }

        /// <summary>
        /// Truncates the values of this instance using <see cref="Math.Truncate(double)"/>.
        /// </summary>
        public RectD TruncateCopy()
        {
            return FromLTRB(Math.Truncate(Left), Math.Truncate(Top), Math.Truncate(Right), Math.Truncate(Bottom));
        }

        /// <summary>
        /// Returns a copy of this instance with coordinates truncated
        /// and then increased by 0.5. e.g. 5.6 => 5.5, 5.4 => 5.5, 5.9 => 5.5
        /// </summary>
        public RectD Truncate05Copy()
        {
            // Truncation goes toward zero, so negative edges move up: -1.2 gives -0.5, not -1.5.
            return FromLTRB(Math.Truncate(Left) + 0.5, Math.Truncate(Top) + 0.5, Math.Truncate(Right) + 0.5, Math.Truncate(Bottom) + 0.5);
        }

        public RectD SnapToPixelGridCopy(float scaleFactor)
        {
            // Each value is scaled to device pixels, truncated toward zero, and scaled back. At
            // scale 1.5, X=3.5 gives 5.25, then 5, then 3.333. Width is snapped on its own, so
            // Right is not itself on the grid.
            return new RectD((int)(Left * scaleFactor) / scaleFactor, (int)(Top * scaleFactor) / scaleFactor, (int)(Width * scaleFactor) / scaleFactor, (int)(Height * scaleFactor) / scaleFactor);
        }

        #endregion

        public void Negative()
        {
            // Puts the origin at the old right-bottom corner with negated sizes. The same edges
            // are covered, and NormalizeCopy restores the original.
            this = new RectD(Right, Bottom, -Width, -Height);
        }
        public RectD NegativeCopy()
        {
            return new RectD(Right, Bottom, -Width, -Height);
        }

        public static explicit operator Rect32(RectD rect)
        {
            return rect.ToRect32();
        }
        public Rect32 ToRect32()
        {
            // Each component is truncated toward zero, so fractions are dropped and the result can
            // be smaller than the source.
            return new Rect32((int)_X, (int)_Y, (int)_Width, (int)_Height);
        }

        /// <summary>
        /// Performs Math.Floor() on the X and Y coordinates; and Math.Ceiling() on the Width
        /// and Height.
        /// </summary>
        public Rect32 ToRect32FloorCeiling()
        {
            // Floor of the origin plus ceiling of the size. X=1.5 Width=2.2 gives X=1 Width=3, so
            // the right edge 4 is at or beyond the source right edge of 3.7.
            return new Rect32((int)Math.Floor(_X), (int)Math.Floor(_Y), (int)Math.Ceiling(_Width), (int)Math.Ceiling(_Height));
        }


        public RectD AdjustForStroke(double strokeWidth)
        {
            // Moves each edge in by half the stroke, so a stroke centered on the new edge stays
            // within the source. Width 10 with stroke 2 gives X+1 and Width 8.
            return new RectD(_X + strokeWidth / 2, _Y + strokeWidth / 2, _Width - strokeWidth, _Height - strokeWidth);
        }

        /// <summary>
        /// Converts the size of this <see cref="RectD"/> to a user-friendly string representation.
        /// </summary>
        public override string ToString()
        {
            // Uses the current culture, where the decimal separator may be a comma; use
            // ToStringInvariant for stored text.
            return $"X={X} Y={Y} Width={Width} Height={Height}";
        }
        /// <summary>
        /// Converts the size of this <see cref="RectD"/> to a user-friendly string representation
        /// using invariant culture.
        /// </summary>
        public string ToStringInvariant()
        {
            return $"X={X.ToString(CultureInfo.InvariantCulture)} Y={Y.ToString(CultureInfo.InvariantCulture)} Width={Width.ToString(CultureInfo.InvariantCulture)} Height={Height.ToString(CultureInfo.InvariantCulture)}";
        }

        static readonly char[] SeparatorChars = { ' ', '\n', '\r', '\t' };


        public static bool TryParse(string str, out RectD result)
        {
            return TryParse(str, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        public static bool TryParseInvariant(string str, out RectD result)
        {
            return TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        public static bool TryParse(string str, NumberStyles style, IFormatProvider provider, out RectD result)
        {
            result = Empty;
            if (string.IsNullOrEmpty(str))
            {
                result = Empty;
                return false;
            }

            // Only whitespace separates values, so a comma decimal separator stays inside its
            // token.
            var parts = str.Split(SeparatorChars, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
            {
                return false;
            }

            for (var i = 0; i < parts.Length; i++)
            {
                // The name prefixes are optional and case-insensitive. Values are still taken by
                // position, not by name.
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

            double x;
            double y;
            double width;
            double height;
            // NumberStyles.Float accepts a sign, decimal point and exponent here.
            if (!double.TryParse(parts[0], style, provider, out x))
            {
                return false;
            }
            if (!double.TryParse(parts[1], style, provider, out y))
            {
                return false;
            }
            if (!double.TryParse(parts[2], style, provider, out width))
            {
                return false;
            }
            if (!double.TryParse(parts[3], style, provider, out height))
            {
                return false;
            }
            result = new RectD(x, y, width, height);
            return true;
        }


        public static RectD Parse(string str)
        {
            RectD result;
            if (!TryParse(str, out result))
            {
                throw new FormatException("Input string was not in a correct format.");
            }
            return result;
        }
        public static RectD ParseInvariant(string str)
        {
            RectD result;
            if (!TryParseInvariant(str, out result))
            {
                throw new FormatException("Input string was not in a correct format.");
            }
            return result;
        }

        public static RectD Parse(string str, NumberStyles style, IFormatProvider provider)
        {
            RectD result;
            if (!TryParse(str, style, provider, out result))
            {
                throw new FormatException("Input string was not in a correct format.");
            }
            return result;
        }
    }
}
