using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace Skybound
{
    [Serializable, DebuggerStepThrough()]
    public struct SizeD : IEquatable<SizeD>
    {
        /// <summary>
        /// Empty shared static member.  Useful for performance when used repeatedly.
        /// </summary>
        public static readonly SizeD Empty = new SizeD();
        /// <summary>
        /// Arithmetic on MaxValue overflows to infinity, not to an exception.
        /// </summary>
        public static readonly SizeD MaxValue = new SizeD(double.MaxValue, double.MaxValue);

        private double _Width;
        private double _Height;

        /// <summary>
        /// Initializes a new instance of the <see cref="SizeD"/> struct.
        /// </summary>
        /// <param name="point">Point that specifies Width and Height of the new size.</param>
        public SizeD(PointD point)
        {
            _Width = point.X;
            _Height = point.Y;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SizeD"/> struct.
        /// </summary>
        /// <param name="width">Width of the new size.</param>
        /// <param name="height">Height of the new size.</param>
        public SizeD(double width, double height)
        {
            _Width = width;
            _Height = height;
        }

        /// <summary>
        /// Gets or sets the Width coordinate of this Size.
        /// </summary>
        /// <value></value>
        public double Width
        {
            get { return _Width; }
            set { _Width = value; }
        }

        /// <summary>
        /// Gets or sets the Height coordinate of this Size.
        /// </summary>
        /// <value></value>
        public double Height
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
        public bool Equals(SizeD other)
        {
            // Exact floating-point comparison: NaN never equals itself, so a size with NaN is
            // unequal to its own copy.
            return _Width == other._Width && _Height == other._Height;
        }

        /// <summary>
        /// Returns the hash code value for this SizeD
        /// </summary>
        public override int GetHashCode()
        {
            // The XOR hash makes swapped sizes collide, as in Size32.
            return _Width.GetHashCode() ^ _Height.GetHashCode();
        }


        /// <summary>
        /// Checks whether the specified object is a SizeD equal to this instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is SizeD && Equals((SizeD)obj);
        }

        /// <summary>
        /// Returns value indicating whether this instance of Size refers to the same value as obj.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param> 
        public static bool operator ==(SizeD a, SizeD b)
        {
            return a.Equals(b);
        }

        /// <summary>
        /// Returns value indicating whether this instance of Size does not refer to the same value as obj.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param> 
        public static bool operator !=(SizeD a, SizeD b)
        {
            return !a.Equals(b);
        }


        #endregion
        
        /// <summary>
        /// Tests to see if this SizeD has 0 for Width, and 0 for Height.  If so, it defines an empty SizeD (True).
        /// </summary>
        /// <value></value>
        /// <returns>Bool value true if the SizeD's height and width are both 0, false otherwise.</returns>
        [Browsable(false)]
        public bool IsEmpty
        {
            // Only an exact 0 counts as empty; a tiny value such as 1e-300 does not.
            get { return _Width == 0 && _Height == 0; }
        }
        
        public bool HasArea
        {
            get { return _Width > 0 && _Height > 0; }
        }

        /// <summary>
        /// adds a sizeobject to another one.
        /// </summary>
        /// <param name="size1">First size to add</param>
        /// <param name="size2">Second size to add</param>
        /// <returns>Sum of size1 and size2</returns>
        public static SizeD operator +(SizeD size1, SizeD size2)
        {
            return new SizeD(size1.Width + size2.Width, size1.Height + size2.Height);
        }

        public static SizeD operator +(SizeD size, PointD point)
        {
            return new SizeD(size.Width + point.X, size.Height + point.Y);
        }

        /// <summary>
        /// subtracts a sizeobject from another one.
        /// </summary>
        /// <param name="size1">Size to remove from</param>
        /// <param name="size2">Size to remove</param>
        /// <returns>size1 minus size2</returns>
        public static SizeD operator -(SizeD size1, SizeD size2)
        {
            return new SizeD(size1.Width - size2.Width, size1.Height - size2.Height);
        }

        public static SizeD operator -(SizeD size, PointD point)
        {
            return new SizeD(size.Width - point.X, size.Height - point.Y);
        }

        public static SizeD operator *(SizeD size1, SizeD size2)
        {
            return new SizeD(size1.Width * size2.Width, size1.Height * size2.Height);
        }

        public static SizeD operator *(SizeD size1, double multiplier)
        {
            return new SizeD(size1.Width * multiplier, size1.Height * multiplier);
        }

        public static SizeD operator /(SizeD size1, double dividend)
        {
            // Division by 0 does not throw. It gives infinity or NaN, for example 5/0 gives
            // +Infinity and 0/0 gives NaN.
            return new SizeD(size1.Width / dividend, size1.Height / dividend);
        }

        /// <summary>
        /// Gets the max value of the 2 sizes.
        /// </summary>
        /// <param name="size1">The size 1.</param>
        /// <param name="size2">The size 2.</param>
        public static SizeD Max(SizeD size1, SizeD size2)
        {
            return new SizeD(
                Math.Max(size1._Width, size2._Width),
                Math.Max(size1._Height, size2._Height)
            );
        }

        /// <summary>
        /// Gets the min value of the 2 sizes.
        /// </summary>
        /// <param name="size1">The size 1.</param>
        /// <param name="size2">The size 2.</param>
        public static SizeD Min(SizeD size1, SizeD size2)
        {
            return new SizeD(
                Math.Min(size1._Width, size2._Width),
                Math.Min(size1._Height, size2._Height)
            );
        }
        
        
        public SizeD Abs()
        {
            return new SizeD(Math.Abs(Width), Math.Abs(Height));
        }

        /// <summary>
        /// Converts SizeD to a PointD by performing a simple type cast.
        /// 
        /// This operator is only intended for use when a SizeD is used to represent a distance instead of a size.
        /// 
        /// </summary>
        /// <param name="size"></param>
        public static explicit operator PointD(SizeD size)
        {
            return new PointD(size.Width, size.Height);
        }

        public static explicit operator Size32(SizeD size)
        {
            return size.ToSize32();
        }

        public Size32 ToSize32()
        {
            // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2. NaN or
            // out-of-range values give an unspecified int in an unchecked context.
            return new Size32((int)_Width, (int)_Height);
        }

        public Size32 ToSize32Ceiling()
        {
            // This rounds up, so 2.1 becomes 3 and -2.9 becomes -2. It is useful when the whole
            // fractional size must fit.
            return new Size32((int)Math.Ceiling(_Width), (int)Math.Ceiling(_Height));
        }

        public override string ToString()
        {
            // This uses the current culture, so the decimal separator may be a comma. Text from
            // here should be parsed back with TryParse in the same culture, or written with
            // ToStringInvariant.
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
        public static bool TryParse(string str, out SizeD result)
        {
            // NumberStyles.Float with the current culture accepts exponents such as "1e3".
            // Thousands separators are not accepted.
            return TryParse(str, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        public static bool TryParseInvariant(string str, out SizeD result)
        {
            return TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        public static bool TryParse(string str, NumberStyles style, IFormatProvider provider, out SizeD result)
        {
            result = Empty;

            if (string.IsNullOrEmpty(str))
            {
                result = Empty;
                return false;
            }

            // Splitting on whitespace means a culture whose number format includes spaces cannot
            // be parsed here. Exactly two fields are required.
            string[] ss = str.Split(SeparatorChars, StringSplitOptions.RemoveEmptyEntries);
            if (ss.Length != 2)
                return false;

            for (int i = 0; i < 2; i++)
            {
                if (ss[i].StartsWith("Width=", StringComparison.OrdinalIgnoreCase))
                    ss[i] = ss[i].Substring("Width=".Length);
                else if (ss[i].StartsWith("Height=", StringComparison.OrdinalIgnoreCase))
                    ss[i] = ss[i].Substring("Height=".Length);
            }

            double width, height;
            // The fields are taken by position, so labels do not reorder them. "Height=2 Width=1"
            // gives width 2.
            if (!double.TryParse(ss[0], style, provider, out width)) return false;
            if (!double.TryParse(ss[1], style, provider, out height)) return false;

            result = new SizeD(width, height);
            return true;
        }

        public static SizeD Parse(string str)
        {
            SizeD result;
            if (!TryParse(str, out result))
                throw new FormatException(str);
            return result;
        }

        public static SizeD ParseInvariant(string str)
        {
            SizeD result;
            if (!TryParseInvariant(str, out result))
                throw new FormatException(str);
            return result;
        }

        public static SizeD Parse(string str, NumberStyles style, IFormatProvider provider)
        {
            SizeD result;
            if (!TryParse(str, style, provider, out result))
                throw new FormatException(str);
            return result;
        }
    }
}
