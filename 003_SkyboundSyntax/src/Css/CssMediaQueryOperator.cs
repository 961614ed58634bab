/*
 * Optional media query prefix, where None is zero and so is the default value.
 */
namespace Skybound.Syntax.Css {
	public enum CssMediaQueryOperator {
		None = 0,
		Only = 1,
		Not = 2
	}
}
