namespace Skybound.Syntax.Css {
	/// <summary>
	/// Provides constants that represent the direction of a CSS linear gradient.
	/// </summary>
	public enum CssLinearGradientDirection {
		/// <summary>
		/// Side values are bit flags; corners are their ORs, e.g. LeftTop 0x05 = Left 0x01 | Top
		/// 0x04.
		/// </summary>
		Angle = 0x00,
		Left = 0x01,
		Right = 0x02,
		Top = 0x04,
		Bottom = 0x08,
		LeftTop = 0x05,
		LeftBottom = 0x09,
		RightTop = 0x06,
		RightBottom = 0x0A
	}
}
