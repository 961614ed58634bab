/*
 * Unspecified is zero, so a default value holds neither Circle nor Ellipse.
 */
namespace Skybound.Syntax.Css {
	public enum CssRadialGradientEndingShape {
		Unspecified = 0,
		Circle = 1,
		Ellipse = 2
	}
}
