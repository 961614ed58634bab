using System;

namespace Skybound
{
	/// <summary>
	/// Represents the space along the four edges of a rectangle with 32 bit integer accuracy.
	/// </summary>
	[Serializable]
	public struct Padding32 : IEquatable<Padding32>
	{
		/// <summary>
		/// All four edges are zero.
		/// </summary>
		public static readonly Padding32 Empty = new Padding32();

		private int _Left;
		private int _Top;
		private int _Right;
		private int _Bottom;

		public Padding32(int all)
		{
			_Left = _Top = _Right = _Bottom = all;
		}

		public Padding32(int left, int top, int right, int bottom)
		{
			_Left = left;
			_Top = top;
			_Right = right;
			_Bottom = bottom;
		}

		public int Left
		{
			get { return _Left; }
			set { _Left = value; }
		}

		public int Top
		{
			get { return _Top; }
			set { _Top = value; }
		}

		public int Right
		{
			get { return _Right; }
			set { _Right = value; }
		}

		public int Bottom
		{
			get { return _Bottom; }
			set { _Bottom = value; }
		}

		/// <summary>
		/// Gets the sum of the left and right edges.
		/// </summary>
		public int Horizontal
		{
			get { return _Left + _Right; }
		}

		/// <summary>
		/// Gets the sum of the top and bottom edges.
		/// </summary>
		public int Vertical
		{
			get { return _Top + _Bottom; }
		}

		/// <summary>
		/// Gets the total horizontal and vertical space.
		/// </summary>
		public Size32 Size
		{
			get { return new Size32(Horizontal, Vertical); }
		}

		/// <summary>
		/// Gets the left and top edges as a point.
		/// </summary>
		public Point32 TopLeft
		{
			get { return new Point32(_Left, _Top); }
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
		public static Padding32 Max(Padding32 a, Padding32 b)
		{
			return new Padding32(Math.Max(a._Left, b._Left), Math.Max(a._Top, b._Top), Math.Max(a._Right, b._Right), Math.Max(a._Bottom, b._Bottom));
		}

		public bool Equals(Padding32 other)
		{
			return _Left == other._Left && _Top == other._Top && _Right == other._Right && _Bottom == other._Bottom;
		}

		public override bool Equals(object obj)
		{
			return obj is Padding32 && Equals((Padding32)obj);
		}

		public override int GetHashCode()
		{
			return _Left ^ (_Top << 8) ^ (_Right << 16) ^ (_Bottom << 24);
		}

		public static bool operator ==(Padding32 a, Padding32 b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(Padding32 a, Padding32 b)
		{
			return !a.Equals(b);
		}

		public static Padding32 operator +(Padding32 a, Padding32 b)
		{
			return new Padding32(a._Left + b._Left, a._Top + b._Top, a._Right + b._Right, a._Bottom + b._Bottom);
		}

		/// <summary>
		/// A single number gives the same space on all four edges.
		/// </summary>
		public static implicit operator Padding32(int all)
		{
			return new Padding32(all);
		}

		public static implicit operator PaddingD(Padding32 padding)
		{
			return new PaddingD(padding._Left, padding._Top, padding._Right, padding._Bottom);
		}
	}
}
