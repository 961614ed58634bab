using System;

namespace Skybound
{
	/// <summary>
	/// Represents the space along the four edges of a rectangle with double precision accuracy.
	/// </summary>
	[Serializable]
	public struct PaddingD : IEquatable<PaddingD>
	{
		/// <summary>
		/// All four edges are zero.
		/// </summary>
		public static readonly PaddingD Empty = new PaddingD();

		private double _Left;
		private double _Top;
		private double _Right;
		private double _Bottom;

		public PaddingD(double all)
		{
			_Left = _Top = _Right = _Bottom = all;
		}

		public PaddingD(double left, double top, double right, double bottom)
		{
			_Left = left;
			_Top = top;
			_Right = right;
			_Bottom = bottom;
		}

		public double Left
		{
			get { return _Left; }
			set { _Left = value; }
		}

		public double Top
		{
			get { return _Top; }
			set { _Top = value; }
		}

		public double Right
		{
			get { return _Right; }
			set { _Right = value; }
		}

		public double Bottom
		{
			get { return _Bottom; }
			set { _Bottom = value; }
		}

		/// <summary>
		/// Gets the sum of the left and right edges.
		/// </summary>
		public double Horizontal
		{
			get { return _Left + _Right; }
		}

		/// <summary>
		/// Gets the sum of the top and bottom edges.
		/// </summary>
		public double Vertical
		{
			get { return _Top + _Bottom; }
		}

		/// <summary>
		/// Gets the total horizontal and vertical space.
		/// </summary>
		public SizeD Size
		{
			get { return new SizeD(Horizontal, Vertical); }
		}

		/// <summary>
		/// Gets the left and top edges as a point.
		/// </summary>
		public PointD TopLeft
		{
			get { return new PointD(_Left, _Top); }
		}

		/// <summary>
		/// Gets whether all four edges are zero.
		/// </summary>
		public bool IsEmpty
		{
			get { return _Left == 0 && _Top == 0 && _Right == 0 && _Bottom == 0; }
		}

		/// <summary>
		/// Returns the larger value of each edge.
		/// </summary>
		public static PaddingD Max(PaddingD a, PaddingD b)
		{
			return new PaddingD(Math.Max(a._Left, b._Left), Math.Max(a._Top, b._Top), Math.Max(a._Right, b._Right), Math.Max(a._Bottom, b._Bottom));
		}

		public bool Equals(PaddingD other)
		{
			return _Left == other._Left && _Top == other._Top && _Right == other._Right && _Bottom == other._Bottom;
		}

		public override bool Equals(object obj)
		{
			return obj is PaddingD && Equals((PaddingD)obj);
		}

		public override int GetHashCode()
		{
			return _Left.GetHashCode() ^ (_Top.GetHashCode() << 8) ^ (_Right.GetHashCode() << 16) ^ (_Bottom.GetHashCode() << 24);
		}

		public static bool operator ==(PaddingD a, PaddingD b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(PaddingD a, PaddingD b)
		{
			return !a.Equals(b);
		}

		public static PaddingD operator +(PaddingD a, PaddingD b)
		{
			return new PaddingD(a._Left + b._Left, a._Top + b._Top, a._Right + b._Right, a._Bottom + b._Bottom);
		}

		public static PaddingD operator -(PaddingD a, PaddingD b)
		{
			return new PaddingD(a._Left - b._Left, a._Top - b._Top, a._Right - b._Right, a._Bottom - b._Bottom);
		}

		/// <summary>
		/// A single number gives the same space on all four edges.
		/// </summary>
		public static implicit operator PaddingD(double all)
		{
			return new PaddingD(all);
		}

		public override string ToString()
		{
			return string.Format("{0}, {1}, {2}, {3}", _Left, _Top, _Right, _Bottom);
		}
	}
}
