/*
 * The sixteen page margin boxes, numbered zero to fifteen: five along the top, three on the left,
 * three on the right, then five along the bottom.
 */
namespace Skybound.Syntax.Css {
	/// <exclude />
	public enum CssPageMarginBox {
		TopLeftCorner = 0,
		TopLeft = 1,
		TopCenter = 2,
		TopRight = 3,
		TopRightCorner = 4,
		LeftTop = 5,
		LeftMiddle = 6,
		LeftBottom = 7,
		RightTop = 8,
		RightMiddle = 9,
		RightBottom = 10,
		BottomLeftCorner = 11,
		BottomLeft = 12,
		BottomCenter = 13,
		BottomRight = 14,
		BottomRightCorner = 15
	}
}
