/*
 * Integer 2D point value type with per-coordinate arithmetic, equality, conversion to PointD and
 * Size32, and conversion to and from text. The operators change only the by-value copies they
 * receive and then return them, so the operands stay as they were. ToString writes "X=1 Y=2". The
 * parse methods split such text on whitespace, strip optional X=/Y= labels and read two integers
 * into a Size32. The Parse overloads turn a false TryParse into an exception.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Diagnostics;

namespace Skybound
{
	[DebuggerStepThrough, Serializable]
	public struct Point32 : IEquatable<Point32>
	{
		int _X, _Y;
		
		public static readonly Point32 MinValue = new Point32(int.MinValue, int.MinValue);
		public static readonly Point32 MaxValue = new Point32(int.MaxValue, int.MaxValue);
		
		/// <summary>
		/// Never assigned, so it is (0,0), and IsEmpty is true for it.
		/// </summary>
		public static readonly Point32 Empty;
		
		public Point32(int x, int y)
		{
			_X = x;
			_Y = y;
		}
		
		public int X
		{
			get { return _X; }
			set { _X = value; }
		}
		
		public int Y
		{
			get { return _Y; }
			set { _Y = value; }
		}
		
		public bool Equals(Point32 other)
		{
			return _X == other._X && _Y == other._Y;
		}
		
		/// <summary>
		/// An int hashes to its own value, so (1,2) and (2,1) share a hash, and any point whose X
		/// equals its Y hashes to 0; Equals still tells these points apart.
		/// </summary>
		public override int GetHashCode()
		{
			return _X.GetHashCode() ^ _Y.GetHashCode();
		}
		
		public override bool Equals(object obj)
		{
			if(!(obj is Point32))
				return false;
			return Equals((Point32)obj);
		}
		
		public static bool operator==(Point32 a, Point32 b)
		{
			return a.Equals(b);
		}
		
		public static bool operator!=(Point32 a, Point32 b)
		{
			return !a.Equals(b);
		}
		
		[Browsable(false)]
		public bool IsEmpty
		{
			get { return _X == 0 && _Y == 0; }
		}
		
		public static Point32 operator+(Point32 point, Size32 size)
		{
			point.X += size.Width;
			point.Y += size.Height;
			return point;
		}
		
		public static Point32 operator+(Point32 point1, Point32 point2)
		{
			point1._X += point2._X;
			point1._Y += point2._Y;
			return point1;
		}
		
		public static Point32 operator-(Point32 point, Size32 size)
		{
			point.X -= size.Width;
			point.Y -= size.Height;
			return point;
		}
		
		public static Point32 operator-(Point32 point1, Point32 point2)
		{
			point1._X -= point2._X;
			point1._Y -= point2._Y;
			return point1;
		}
		
		public static Point32 operator*(Point32 point, int scale)
		{
			point._X *= scale;
			point._Y *= scale;
			return point;
		}
		
		/// <summary>
		/// Integer division truncates toward zero, so (7,-7)/2 gives (3,-3); a scale of 0 throws
		/// DivideByZeroException.
		/// </summary>
		public static Point32 operator/(Point32 point, int scale)
		{
			point._X /= scale;
			point._Y /= scale;
			return point;
		}

		public static Point32 operator-(Point32 point)
		{
			point._X = -point._X;
			point._Y = -point._Y;
			return point;
		}
		public static Point32 operator+(Point32 point)
		{
			return point;
		}
		
		public static explicit operator Size32(Point32 point)
		{
			return new Size32(point);
		}
		
		/// <summary>
		/// Implicit because every int converts to double exactly.
		/// </summary>
		public static implicit operator PointD(Point32 point)
		{
			return point.ToPointD();
		}

		public PointD ToPointD()
		{
			return new PointD(_X, _Y);
		}
		#region ToString Functions
		public override string ToString()
		{
			return "X=" + _X.ToString() + " Y=" + _Y.ToString();
		}
		
		public string ToStringInvariant()
		{
			return "X=" + _X.ToString(CultureInfo.InvariantCulture) + " Y=" + _Y.ToString(CultureInfo.InvariantCulture);
		}
		#endregion
		
		
		/// <summary>
		/// Runs of these characters act as one break because empty entries are removed.
		/// </summary>
		static readonly char[] SeparatorChars = new char[] { ' ', '\n', '\r', '\t' };
		#region String Parse Functions
		public static bool TryParse(string str, out Size32 result)
		{
			return TryParse(str, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
		}
		
		public static bool TryParseInvariant(string str, out Size32 result)
		{
			return TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
		}
		
		/// <summary>
		/// Labels are stripped by prefix, not matched to a coordinate, so the first token always
		/// becomes x: "Y=2 X=1" yields (2,1). NumberStyles.Float lets "1e3" and "1.0" through as
		/// integers but rejects "1.5".
		/// </summary>
		public static bool TryParse(string str, NumberStyles style, IFormatProvider provider, out Size32 result)
		{
			// Set up front so the out parameter holds Empty on every false return.
			result = Size32.Empty;
			if (str == null || str.Length == 0)
			{
				result = Size32.Empty;
				return false;
			}
			
			string[] parts = str.Split(SeparatorChars, StringSplitOptions.RemoveEmptyEntries);
			if(parts.Length != 2)
				return false;
			
			for(int i = 0; i < 2; i++)
			{				
				if(parts[i].StartsWith("X=", StringComparison.OrdinalIgnoreCase))
					parts[i] = parts[i].Substring("X=".Length);
				else if(parts[i].StartsWith("Y=", StringComparison.OrdinalIgnoreCase))
					parts[i] = parts[i].Substring("Y=".Length);
			}
			int x, y;
			
			if (!int.TryParse(parts[0], style, provider, out x))
				return false;
			
			if (!int.TryParse(parts[1], style, provider, out y))
				return false;
			
			result = new Size32(x, y);
			return true;
		}
		
		/// <summary>
		/// When TryParse returns false, int.Parse throws FormatException on its empty input, so the
		/// return runs only after a successful parse.
		/// </summary>
		public static Size32 Parse(string str)
		{
			Size32 result;
			if (!TryParse(str, out result))
				int.Parse("");
			return result;
		}
		
		public static Size32 ParseInvariant(string str)
		{
			Size32 result;
			if (!TryParseInvariant(str, out result))
				int.Parse("");
			return result;
		}
		
		public static Size32 Parse(string str, NumberStyles style, IFormatProvider provider)
		{
			Size32 result;
			if (!TryParse(str, style, provider, out result))
				int.Parse("");
			return result;
		}
		#endregion
	}
}
