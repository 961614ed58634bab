/*
 * Holds four corner sizes for a rounded rectangle and derives adjusted copies without changing the
 * original. Each corner's Width goes with its left or right edge and its Height with its top or
 * bottom edge, which is how MaxRadius, InflateCopy and DeflateCopy pair them. Inflating adds
 * amounts but leaves empty corners as they are, while deflating subtracts and clamps at zero. The
 * Set*Copy methods replace one corner on a copy, and a plain double converts implicitly to four
 * equal corners.
 */
using System;

namespace Skybound
{
	public struct RectRadiusD : IEquatable<RectRadiusD>
	{
		public static readonly RectRadiusD Empty;

		SizeD _TopLeft;
		SizeD _TopRight;
		SizeD _BottomLeft;
		SizeD _BottomRight;

		public RectRadiusD(double all)
		{
			// All four corners get the same size, with width and height both equal to all.
			_TopLeft = _TopRight = _BottomLeft = _BottomRight = new SizeD (all, all);
		}
	
		/// <summary>
		/// Corner order here and in the other constructors is top-left, top-right, bottom-left,
		/// bottom-right, not clockwise.
		/// </summary>
		public RectRadiusD(double topLeft, double topRight, double bottomLeft, double bottomRight)
		{
			_TopLeft = new SizeD (topLeft, topLeft);
			_TopRight = new SizeD (topRight, topRight);
			_BottomLeft = new SizeD (bottomLeft, bottomLeft);
			_BottomRight = new SizeD (bottomRight, bottomRight);
		}
		
		public RectRadiusD(SizeD topLeft, SizeD topRight, SizeD bottomLeft, SizeD bottomRight)
		{
			_TopLeft = topLeft;
			_TopRight = topRight;
			_BottomLeft = bottomLeft;
			_BottomRight = bottomRight;
		}
		
		public SizeD TopLeft {
			get { return _TopLeft ; }
			set { _TopLeft = value; }
		}
		
		public SizeD TopRight {
			get { return _TopRight ; }
			set { _TopRight = value; }
		}
		
		public SizeD BottomLeft {
			get { return _BottomLeft ; }
			set { _BottomLeft = value; }
		}
		
		public SizeD BottomRight {
			get { return _BottomRight ; }
			set { _BottomRight = value; }
		}
		
		/// <summary>
		/// For each edge, takes the larger of its two corners along that edge's axis. Left comes
		/// from the top-left and bottom-left widths, top from the top-left and top-right heights,
		/// then right and bottom likewise, passed in that order. With top-left (4,2) and
		/// bottom-left (6,1), the left value is 6.
		/// </summary>
		public PaddingD MaxRadius {
			get {
				return new PaddingD(Math.Max (TopLeft.Width, BottomLeft.Width), Math.Max (TopLeft.Height, TopRight.Height),
				                    Math.Max (TopRight.Width, BottomRight.Width), Math.Max (BottomLeft.Height, BottomRight.Height));
			}
		}
		
		public bool Equals(RectRadiusD other)
		{
			return _TopLeft == other._TopLeft && _TopRight == other._TopRight && _BottomLeft == other._BottomLeft && _BottomRight == other._BottomRight;
		}
		
		public override int GetHashCode()
		{
			// Equal hashes cancel in pairs under XOR, so every uniform radius hashes the same;
			// Equals still tells them apart.
			return _TopLeft.GetHashCode() ^ _TopRight.GetHashCode() ^ _BottomLeft.GetHashCode() ^ _BottomRight.GetHashCode();
		}
		
		public override bool Equals(object obj)
		{
			if(!(obj is RectRadiusD))
				return false;
			return Equals((RectRadiusD)obj);
		}
		
		public static bool operator==(RectRadiusD a, RectRadiusD b)
		{
			return a.Equals(b);
		}
		
		public static bool operator!=(RectRadiusD a, RectRadiusD b)
		{
			return !a.Equals(b);
		}
		
		public RectRadiusD InflateCopy(double all)
		{
			return InflateCopy (all, all, all, all);
		}
		
		public RectRadiusD InflateCopy(double leftRight, double topBottom)
		{
			return InflateCopy (leftRight, topBottom, leftRight, topBottom);
		}
		
		/// <summary>
		/// Corners whose IsEmpty is true stay as they are. Each other corner has left or right
		/// added to its Width and top or bottom added to its Height, so inflating a top-left of
		/// (4,4) by left 1 and top 3 gives (5,7).
		/// </summary>
		public RectRadiusD InflateCopy(double left, double top, double right, double bottom)
		{
			return new RectRadiusD (
				_TopLeft.IsEmpty ? _TopLeft : _TopLeft + new SizeD (left, top),
				_TopRight.IsEmpty ? _TopRight : _TopRight + new SizeD (right, top),
				_BottomLeft.IsEmpty ? _BottomLeft : _BottomLeft + new SizeD (left, bottom),
				_BottomRight.IsEmpty ? _BottomRight : _BottomRight + new SizeD (right, bottom));
		}

		/// <summary>
		/// Also skips empty corners, unlike operator+, which adds all four pairs.
		/// </summary>
		public RectRadiusD InflateCopy(RectRadiusD other)
		{
			return new RectRadiusD (
				_TopLeft.IsEmpty ? _TopLeft : _TopLeft + other._TopLeft,
				_TopRight.IsEmpty ? _TopRight : _TopRight + other._TopRight,
				_BottomLeft.IsEmpty ? _BottomLeft : _BottomLeft + other._BottomLeft,
				_BottomRight.IsEmpty ? _BottomRight : _BottomRight + other._BottomRight);
		}
		
		public RectRadiusD InflateCopy(PaddingD padding)
		{
			return InflateCopy (padding.Left, padding.Top, padding.Right, padding.Bottom);
		}
		
		
		public RectRadiusD DeflateCopy(double all)
		{
			return DeflateCopy (all, all, all, all);
		}
		
		public RectRadiusD DeflateCopy(double leftRight, double topBottom)
		{
			return DeflateCopy (leftRight, topBottom, leftRight, topBottom);
		}
		
		/// <summary>
		/// Each component loses the matching amount and is clamped at 0, and a component already at
		/// 0 stays 0 even when a negative amount would raise it. Deflating a top-left of (5,2) by
		/// left 3 and top 4 gives (2,0).
		/// </summary>
		public RectRadiusD DeflateCopy(double left, double top, double right, double bottom)
		{
			return new RectRadiusD (
				new SizeD (TopLeft.Width  == 0? 0 : Math.Max (0, TopLeft.Width - left), TopLeft .Height == 0? 0 : Math.Max (0, TopLeft.Height - top)),
				new SizeD (TopRight.Width == 0? 0 : Math.Max (0, TopRight.Width - right), TopRight .Height == 0? 0 : Math.Max (0, TopRight.Height - top)),
				new SizeD (BottomLeft.Width  == 0? 0 : Math.Max (0, BottomLeft.Width - left), BottomLeft .Height == 0? 0 : Math.Max (0, BottomLeft.Height - bottom)),
				new SizeD (BottomRight.Width == 0? 0 : Math.Max (0, BottomRight.Width - right) , BottomRight .Height == 0? 0 : Math.Max (0, BottomRight.Height - bottom)));
		}
		
		public RectRadiusD DeflateCopy(PaddingD padding)
		{
			return DeflateCopy (padding.Left, padding.Top, padding.Right, padding.Bottom);
		}
		
		/// <summary>
		/// Clamps like the other overloads but has no zero check, so a negative component in other
		/// can raise a zero component.
		/// </summary>
		public RectRadiusD DeflateCopy(RectRadiusD other)
		{
			return new RectRadiusD (
				new SizeD (Math.Max (0, TopLeft.Width - other.TopLeft.Width), Math.Max (0, TopLeft.Height - other.TopLeft.Height)),
				new SizeD (Math.Max (0, TopRight.Width - other.TopRight.Width), Math.Max (0, TopRight.Height - other.TopRight.Height)),
				new SizeD (Math.Max (0, BottomLeft.Width - other.BottomLeft.Width), Math.Max (0, BottomLeft.Height - other.BottomLeft.Height)), 
				new SizeD (Math.Max (0, BottomRight.Width - other.BottomRight.Width), Math.Max (0, BottomRight.Height - other.BottomRight.Height)));
		}
		
		public RectRadiusD SetTopLeftCopy(double topLeft)
		{
			return SetTopLeftCopy (new SizeD (topLeft, topLeft));
		}
		
		public RectRadiusD SetTopLeftCopy(SizeD topLeft)
		{
			// Assigning the struct copies all four corners, so this instance is left unchanged.
			RectRadiusD copy = this;
			copy.TopLeft = topLeft;
			return copy;
		}
		
		
		public RectRadiusD SetTopRightCopy(double topRight)
		{
			return SetTopRightCopy (new SizeD (topRight, topRight));
		}
		
		public RectRadiusD SetTopRightCopy(SizeD topRight)
		{
			RectRadiusD copy = this;
			copy.TopRight = topRight;
			return copy;
		}
		
		public RectRadiusD SetBottomLeftCopy(double topLeft)
		{
			return SetBottomLeftCopy (new SizeD (topLeft, topLeft));
		}
		
		public RectRadiusD SetBottomLeftCopy(SizeD topLeft)
		{
			RectRadiusD copy = this;
			copy.BottomLeft = topLeft;
			return copy;
		}
		
		public RectRadiusD SetBottomRightCopy(double topRight)
		{
			return SetBottomRightCopy (new SizeD (topRight, topRight));
		}
		
		public RectRadiusD SetBottomRightCopy(SizeD topRight)
		{
			RectRadiusD copy = this;
			copy.BottomRight = topRight;
			return copy;
		}

		public static RectRadiusD operator+ (RectRadiusD a, RectRadiusD b)
		{
			return new RectRadiusD (a._TopLeft + b._TopLeft, a._TopRight + b._TopRight, a._BottomLeft + b._BottomLeft, a._BottomRight + b._BottomRight);
		}
		
		/// <summary>
		/// Pairs each corner only with the matching corner of b, through SizeD's * operator.
		/// </summary>
		public static RectRadiusD operator* (RectRadiusD a, RectRadiusD b)
		{
			return new RectRadiusD (a._TopLeft * b._TopLeft, a._TopRight * b._TopRight, a._BottomLeft * b._BottomLeft, a._BottomRight * b._BottomRight);
		}
		
		/// <summary>
		/// Lets a single number stand wherever a RectRadiusD is expected, e.g. 3.0 becomes (3,3) at
		/// every corner.
		/// </summary>
		public static implicit operator RectRadiusD(double radius)
		{
			return new RectRadiusD (radius);
		} 
		
		/// <summary>
		/// String concatenation formats the numbers with the current culture; a uniform radius of 3
		/// prints {TopLeft={3,3} TopRight={3,3} BottomLeft={3,3} BottomRight={3,3}}.
		/// </summary>
		public override string ToString ()
		{
			return "{TopLeft={" + _TopLeft.Width + "," + _TopLeft.Height
												+ "} TopRight={" + _TopRight.Width + "," + _TopRight.Height
												+ "} BottomLeft={" + _BottomLeft.Width + "," + _BottomLeft.Height
												+ "} BottomRight={" + _BottomRight.Width + "," + _BottomRight.Height + "}}";
		}
	}
}
