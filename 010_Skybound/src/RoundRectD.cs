namespace Skybound
{
	/// <summary>
	/// A rectangle with rounded corners: the rectangle and the radius of each corner. Inflating or
	/// deflating moves the edges and grows or shrinks the rounded corners by the same amounts.
	/// </summary>
	public struct RoundRectD
	{
		private readonly RectD _Rect;
		private readonly RectRadiusD _Radius;

		public RoundRectD(RectD rect, RectRadiusD radius)
		{
			_Rect = rect;
			_Radius = radius;
		}

		public RectD Rect
		{
			get { return _Rect; }
		}

		public RectRadiusD Radius
		{
			get { return _Radius; }
		}

		public RoundRectD InflateCopy(double all)
		{
			return new RoundRectD(_Rect.InflateCopy(all), _Radius.InflateCopy(all));
		}

		public RoundRectD InflateCopy(PaddingD padding)
		{
			return new RoundRectD(_Rect.InflateCopy(padding), _Radius.InflateCopy(padding));
		}

		public RoundRectD DeflateCopy(double all)
		{
			return new RoundRectD(_Rect.DeflateCopy(all, all), _Radius.DeflateCopy(all));
		}

		public RoundRectD DeflateCopy(double left, double top, double right, double bottom)
		{
			return new RoundRectD(_Rect.DeflateCopy(left, top, right, bottom), _Radius.DeflateCopy(left, top, right, bottom));
		}

		public RoundRectD OffsetCopy(double x, double y)
		{
			return new RoundRectD(_Rect.OffsetCopy(x, y), _Radius);
		}
	}
}
