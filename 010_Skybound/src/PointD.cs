/*
 * Double-precision 2D point value type with per-coordinate arithmetic, distance and length
 * helpers, linear animation toward a target, rounding snaps, conversion to Point32 and SizeD, and
 * conversion to and from text. As in Point32, the operators change only their by-value copies.
 * GetMagnitude underlies the length and distance methods and returns a length signed by X, which
 * GetLength and AbsDistanceTo make positive. Parsing splits on whitespace, strips optional X=/Y=
 * labels and reads two doubles, and the Parse overloads throw on input that TryParse rejects.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Diagnostics;


namespace Skybound
{
	[DebuggerStepThrough]
	[Serializable]
	public struct PointD : IEquatable<PointD>
	{
		double _X, _Y;
		
		/// <summary>
		/// double.MinValue is the most negative finite double, not the smallest positive one.
		/// </summary>
		public static readonly PointD MinValue = new PointD(double.MinValue, double.MinValue);
		public static readonly PointD MaxValue = new PointD(double.MaxValue, double.MaxValue);
		public static readonly PointD Empty;

		public PointD(double x, double y)
		{
			_X = x;
			_Y = y;
		}
		
		public double X
		{
			get { return _X; }
			set { _X = value; }
		}

		public double Y
		{
			get { return _Y; }
			set { _Y = value; }
		}
		
		public bool Equals(PointD other)
		{
			// Exact comparison, so coordinates that differ only by floating-point rounding make
			// two points unequal.
			return _X == other._X && _Y == other._Y;
		}
		
		public override int GetHashCode()
		{
			return _X.GetHashCode() ^ _Y.GetHashCode();
		}
		
		public override bool Equals(object obj)
		{
			if(!(obj is PointD))
				return false;
			return Equals((PointD)obj);
		}
		
		public static bool operator==(PointD a, PointD b)
		{
			return a.Equals(b);
		}

		public static bool operator!=(PointD a, PointD b)
		{
			return !a.Equals(b);
		}
		
		[Browsable(false)]
		public bool IsEmpty
		{
			get { return _X == 0 && _Y == 0; }
		}
		
		public double GetLength()
		{
			return Math.Abs(GetMagnitude());
		}
		
		/// <summary>
		/// Computes sqrt(X²+Y²) carrying the sign of X, since 1/cos(atan(Y/X)) equals
		/// sqrt(1+(Y/X)²). For (3,4), atan(4/3) has cosine 0.6 and 3/0.6 is 5; for (-3,4) the
		/// result is -5. The zero checks return the other coordinate directly, with its sign, and
		/// avoid dividing by an X of 0.
		/// </summary>
		public double GetMagnitude()
		{
			if(_X == 0)
				return _Y;
			if(_Y == 0)
				return _X;
			return 1 / Math.Cos(Math.Atan(_Y / _X)) * _X;
		}
		
		public double AbsDistanceTo(PointD other)
		{
			return (other - this).GetLength();
		}

		public double DistanceTo(PointD other)
		{
			// Signed by the X difference: from (5,0) to (2,0) the result is -3, because other
			// minus this is (-3,0).
			return (other - this).GetMagnitude();
		}

		/// <summary>
		/// Linear interpolation. A progress of 0 returns this point and 1 returns target; values
		/// outside 0..1 extrapolate, since nothing clamps them. From (0,0) toward (10,20), a
		/// progress of 0.25 gives (2.5,5).
		/// </summary>
		public PointD Animate(PointD target, double progress)
		{
			return new PointD(
				 X + (target.X - X) * progress,
				 Y + (target.Y - Y) * progress);
		}
		
		#region Operators
		public static PointD operator+(PointD point, SizeD size)
		{
			point._X += size.Width;
			point._Y += size.Height;
			return point;
		}
		
		public static PointD operator+(PointD point1, PointD point2)
		{
			point1._X += point2._X;
			point1._Y += point2._Y;
			return point1;
		}
		
		public static PointD operator-(PointD point, SizeD size)
		{
			point.X -= size.Width;
			point.Y -= size.Height;
			return point;
		}
		
		public static PointD operator-(PointD point1, PointD point2)
		{
			point1._X -= point2._X;
			point1._Y -= point2._Y;
			return point1;
		}
		
		public static PointD operator*(PointD point, double scale)
		{
			point._X *= scale;
			point._Y *= scale;
			return point;
		}
		
		public static PointD operator/(PointD point, double scale)
		{
			point._X /= scale;
			point._Y /= scale;
			return point;
		}

		public static PointD operator-(PointD point)
		{
			point._X = -point._X;
			point._Y = -point._Y;
			return point;
		}
		public static PointD operator+(PointD point)
		{
			return point;
		}
		
		public static PointD Round(PointD pt)
		{
			return new PointD(Math.Round(pt.X), Math.Round(pt.Y));
		}
		public static PointD Round05(PointD pt)
		{
			// Snaps each coordinate to a value ending in .5, e.g. 2.2 goes through Round(1.7)+0.5
			// to 2.5. Math.Round sends halves to the even neighbour, so whole numbers split: 3.0
			// goes through Round(2.5)=2 to 2.5, while 4.0 goes through Round(3.5)=4 to 4.5.
			return new PointD(Math.Round(pt.X - 0.5) + 0.5, Math.Round(pt.Y - 0.5) + 0.5);
		}
		
		public static PointD Truncate(PointD pt)
		{
			// Drops the fraction toward zero, so -1.7 becomes -1.
			return new PointD(Math.Truncate(pt.X), Math.Truncate(pt.Y));
		}
		
		public static explicit operator SizeD(PointD point)
		{
			return new SizeD(point);
		}
		
		public static explicit operator Point32(PointD point)
		{
			return point.ToPoint32();
		}

		/// <summary>
		/// The int casts truncate toward zero like Truncate, so (2.9,-2.9) becomes (2,-2).
		/// </summary>
		public Point32 ToPoint32()
		{
			return new Point32((int)_X, (int)_Y);
		}
		#endregion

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

		static readonly char[] SeparatorChars = new char[] { ' ', '\n', '\r', '\t' };
		#region String Parse Functions
		public static bool TryParse(string str, out PointD result)
		{
			return TryParse(str, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
		}
		
		public static bool TryParseInvariant(string str, out PointD result)
		{
			return TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
		}
		
		/// <summary>
		/// Same token rules as Point32's TryParse: exactly two whitespace-separated tokens, and
		/// labels stripped by prefix only, so the first token always becomes X.
		/// </summary>
		public static bool TryParse(string str, NumberStyles style, IFormatProvider provider, out PointD result)
		{
			result = Empty;
			if (str == null || str.Length == 0)
			{
				result = Empty;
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
			
			double x, y;
			
			if (!double.TryParse(parts[0], style, provider, out x))
				return false;
			
			if (!double.TryParse(parts[1], style, provider, out y))
				return false;
			
			result = new PointD(x, y);
			return true;
		}
		
		/// <summary>
		/// When TryParse returns false, double.Parse throws FormatException on its empty input, so
		/// a rejected string surfaces as an exception.
		/// </summary>
		public static PointD Parse(string str)
		{
			PointD result;
			if (!TryParse(str, out result))
				double.Parse("");
			return result;
		}
		
		public static PointD ParseInvariant(string str)
		{
			PointD result;
			if (!TryParseInvariant(str, out result))
				double.Parse("");
			return result;
		}
		
		public static PointD Parse(string str, NumberStyles style, IFormatProvider provider)
		{
			PointD result;
			if (!TryParse(str, style, provider, out result))
				double.Parse("");
			return result;
		}
		#endregion
	}
}
