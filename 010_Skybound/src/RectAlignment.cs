using System;

namespace Skybound
{
	/// <summary>
	/// Places one rectangle inside another. A horizontal flag (Left or Right) and a vertical flag
	/// (Top or Bottom) combine; an axis with neither flag is centered, so Center is the middle of
	/// both axes and Center | Left equals MiddleLeft.
	/// </summary>
	[Flags]
	public enum RectAlignment
	{
		Center = 0,
		Left = 1,
		Right = 2,
		Top = 4,
		Bottom = 8,

		TopLeft = Top | Left,
		TopCenter = Top,
		TopRight = Top | Right,
		MiddleLeft = Left,
		MiddleCenter = Center,
		MiddleRight = Right,
		BottomLeft = Bottom | Left,
		BottomCenter = Bottom,
		BottomRight = Bottom | Right,

		LeftCenter = Left,
		RightCenter = Right,
	}

	/// <summary>
	/// Reads the horizontal and vertical placement of a <see cref="RectAlignment"/>.
	/// </summary>
	public static class RectAlignmentExtensions
	{
		public static bool IsTop(this RectAlignment alignment)
		{
			return (alignment & RectAlignment.Top) != 0;
		}

		public static bool IsMiddle(this RectAlignment alignment)
		{
			return (alignment & (RectAlignment.Top | RectAlignment.Bottom)) == 0;
		}

		public static bool IsBottom(this RectAlignment alignment)
		{
			return (alignment & RectAlignment.Bottom) != 0;
		}

		public static bool IsLeft(this RectAlignment alignment)
		{
			return (alignment & RectAlignment.Left) != 0;
		}

		public static bool IsCenter(this RectAlignment alignment)
		{
			return (alignment & (RectAlignment.Left | RectAlignment.Right)) == 0;
		}

		public static bool IsRight(this RectAlignment alignment)
		{
			return (alignment & RectAlignment.Right) != 0;
		}
	}
}
