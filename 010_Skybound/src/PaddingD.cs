using System;

namespace Skybound
{
	/// <summary>
	/// Represents the space along the four edges of a rectangle with double precision accuracy.
	/// </summary>
	[Serializable]
	public struct PaddingD
	{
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
		/// A single number gives the same space on all four edges.
		/// </summary>
		public static implicit operator PaddingD(double all)
		{
			return new PaddingD(all);
		}
	}
}
