using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace Skybound
{
    [Serializable, DebuggerStepThrough()]
    public struct Size32 : IEquatable<Size32>
    {
        /// <summary>
        /// Empty shared static member.  Useful for performance when used repeatedly.
        /// </summary>
        public static readonly Size32 Empty = new Size32();
        /// <summary>
        /// Arithmetic on MaxValue overflows silently in an unchecked context. For example, MaxValue
        /// + new Size32(1, 1) wraps to int.MinValue in each component.
        /// </summary>
        public static readonly Size32 MaxValue = new Size32(int.MaxValue, int.MaxValue);

        private int _Width;
        private int _Height;

        /// <summary>
        /// Initializes a new instance of the <see cref="Size32"/> struct.
        /// </summary>
        /// <param name="point">Point that specifies Width and Height of the new size.</param>
        public Size32(Point32 point)
        {
            _Width = point.X;
            _Height = point.Y;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Size32"/> struct.
        /// </summary>
        /// <param name="width">Width of the new size.</param>
        /// <param name="height">Height of the new size.</param>
        public Size32(int width, int height)
        {
            _Width = width;
            _Height = height;
        }

        /// <summary>
        /// Gets or sets the Width coordinate of this Size.
        /// </summary>
        /// <value></value>
        public int Width
        {
            get { return _Width; }
            set { _Width = value; }
        }

        /// <summary>
        /// Gets or sets the Height coordinate of this Size.
        /// </summary>
        /// <value></value>
        public int Height
        {
            get { return _Height; }
            set { _Height = value; }
        }


        #region Equality

        /// <summary>
        /// Check if this instance is equal to another.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(Size32 other)
        {
            return _Width == other._Width && _Height == other._Height;
        }

        /// <summary>
        /// Returns the hash code value for this Size32
        /// </summary>
        public override int GetHashCode()
        {
            // The XOR hash makes swapped sizes collide. Width=2 Height=3 and Width=3 Height=2 give
            // the same hash.
            return _Width.GetHashCode() ^ _Height.GetHashCode();
        }


        /// <summary>
        /// Checks whether the specified object is a Size32 equal to this instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Size32 && Equals((Size32)obj);
        }

        /// <summary>
        /// Returns value indicating whether this instance of Size refers to the same value as obj.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param> 
        public static bool operator ==(Size32 a, Size32 b)
        {
            return a.Equals(b);
        }

        /// <summary>
        /// Returns value indicating whether this instance of Size does not refer to the same value as obj.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param> 
        public static bool operator !=(Size32 a, Size32 b)
        {
            return !a.Equals(b);
        }


        #endregion

        /// <summary>
        /// Tests to see if this Size32 has 0 for Width, and 0 for Height.  If so, it defines an empty Size32 (True).
        /// </summary>
        /// <value></value>
        /// <returns>Bool value true if the Size32's height and width are both 0, false otherwise.</returns>
        [Browsable(false)]
        public bool IsEmpty
        {
            // Only the exact 0x0 size is empty. A size such as 0x5 is not empty, but it has no
            // area.
            get { return _Width == 0 && _Height == 0; }
        }

        [Browsable(false)]
        public bool HasArea
        {
            // This is stricter than !IsEmpty: negative or zero sides give false.
            get { return _Width > 0 && _Height > 0; }
        }

        /// <summary>
        /// adds a sizeobject to another one.
        /// </summary>
        /// <param name="size1">First size to add</param>
        /// <param name="size2">Second size to add</param>
        /// <returns>Sum of size1 and size2</returns>
        public static Size32 operator +(Size32 size1, Size32 size2)
        {
            return new Size32(size1.Width + size2.Width, size1.Height + size2.Height);
        }

        public static Size32 operator +(Size32 size, Point32 point)
        {
            return new Size32(size.Width + point.X, size.Height + point.Y);
        }

        /// <summary>
        /// subtracts a sizeobject from another one.
        /// </summary>
        /// <param name="size1">Size to remove from</param>
        /// <param name="size2">Size to remove</param>
        /// <returns>size1 minus size2</returns>
        public static Size32 operator -(Size32 size1, Size32 size2)
        {
            return new Size32(size1.Width - size2.Width, size1.Height - size2.Height);
        }

        public static Size32 operator -(Size32 size, Point32 point)
        {
            return new Size32(size.Width - point.X, size.Height - point.Y);
        }

        public static Size32 operator *(Size32 size1, Size32 size2)
        {
            // This multiplies component by component, so it scales each axis separately. It is not
            // an area.
            return new Size32(size1.Width * size2.Width, size1.Height * size2.Height);
        }

        public static Size32 operator *(Size32 size1, int multiplier)
        {
            return new Size32(size1.Width * multiplier, size1.Height * multiplier);
        }

        public static Size32 operator /(Size32 size1, int dividend)
        {
            // Integer division truncates toward zero, for example Width 7 / 2 gives 3. A divisor
            // of 0 throws DivideByZeroException.
            return new Size32(size1.Width / dividend, size1.Height / dividend);
        }

        /// <summary>
        /// Gets the max value of the 2 sizes.
        /// </summary>
        /// <param name="size1">The size 1.</param>
        /// <param name="size2">The size 2.</param>
        public static Size32 Max(Size32 size1, Size32 size2)
        {
            return new Size32(
                Math.Max(size1._Width, size2._Width),
                Math.Max(size1._Height, size2._Height)
            );
        }

        /// <summary>
        /// Gets the min value of the 2 sizes.
        /// </summary>
        /// <param name="size1">The size 1.</param>
        /// <param name="size2">The size 2.</param>
        public static Size32 Min(Size32 size1, Size32 size2)
        {
            return new Size32(
                Math.Min(size1._Width, size2._Width),
                Math.Min(size1._Height, size2._Height)
            );
        }

        /// <summary>
        /// Converts Size32 to a Point32 by performing a simple type cast.
        /// 
        /// This operator is only intended for use when a Size32 is used to represent a distance instead of a size.
        /// 
        /// </summary>
        /// <param name="size"></param>
        public static explicit operator Point32(Size32 size)
        {
            return new Point32(size.Width, size.Height);
        }

        public static implicit operator SizeD(Size32 size)
        {
            return size.ToSizeD();
        }

        public SizeD ToSizeD()
        {
            return new SizeD(_Width, _Height);
        }

        public override string ToString()
        {
            // This uses the current culture. The "Width=... Height=..." form is what TryParse
            // accepts back.
            return "Width=" + _Width + " Height=" + _Height;
        }

        /// <summary>
        /// Same as <see cref="ToString"/> but uses invariant culture.
        /// </summary>
        /// <returns></returns>
        public string ToStringInvariant()
        {
            return "Width=" + _Width.ToString(CultureInfo.InvariantCulture) + " Height=" + _Height.ToString(CultureInfo.InvariantCulture);
        }

        private static readonly char[] SeparatorChars = new char[] { ' ', '\n', '\r', '\t' };
        public static bool TryParse(string str, out Size32 result)
        {
            // NumberStyles.Float allows no thousands separators, so "1,000" fails even where a
            // comma groups digits. The decimal point and exponent it allows still require a
            // whole-number value for int.
            return TryParse(str, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        public static bool TryParseInvariant(string str, out Size32 result)
        {
            return TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        public static bool TryParse(string str, NumberStyles style, IFormatProvider provider, out Size32 result)
        {
            result = Empty;

            if (string.IsNullOrEmpty(str))
            {
                result = Empty;
                return false;
            }

            // Splitting on whitespace means "Width=3 Height=4" and "3 4" both parse. The fields
            // are taken by position, so "Height=4 Width=3" gives width 4.
            string[] ss = str.Split(SeparatorChars, StringSplitOptions.RemoveEmptyEntries);
            if (ss.Length != 2)
                return false;

            for (int i = 0; i < 2; i++)
            {
                // The prefix check ignores case and is optional, so each field may be labelled or
                // bare.
                if (ss[i].StartsWith("Width=", StringComparison.OrdinalIgnoreCase))
                    ss[i] = ss[i].Substring("Width=".Length);
                else if (ss[i].StartsWith("Height=", StringComparison.OrdinalIgnoreCase))
                    ss[i] = ss[i].Substring("Height=".Length);
            }

            int width, height;
            if (!int.TryParse(ss[0], style, provider, out width)) return false;
            if (!int.TryParse(ss[1], style, provider, out height)) return false;

            result = new Size32(width, height);
            return true;
        }

        public static Size32 Parse(string str)
        {
            Size32 result;
            // The original string goes into the exception message. A null str gives a
            // FormatException with no message text.
            if (!TryParse(str, out result))
                throw new FormatException(str);
            return result;
        }

        public static Size32 ParseInvariant(string str)
        {
            Size32 result;
            if (!TryParseInvariant(str, out result))
                throw new FormatException(str);
            return result;
        }

        public static Size32 Parse(string str, NumberStyles style, IFormatProvider provider)
        {
            Size32 result;
            if (!TryParse(str, style, provider, out result))
                throw new FormatException(str);
            return result;
        }
    }
}
