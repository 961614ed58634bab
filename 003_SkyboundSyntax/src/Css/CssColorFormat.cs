/*
 * Lists seven textual forms of a color: two hex lengths, a name, or four functions.
 */
namespace Skybound.Syntax.Css {
	/// <exclude />
	public enum CssColorFormat {
		Hex6 = 0,
		Hex3 = 1,
		Name = 2,
		RgbFunction = 3,
		RgbaFunction = 4,
		HslFunction = 5,
		HslaFunction = 6
	}
}
