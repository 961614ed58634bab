/*
 * Two junction operators, with And as zero and Or as one.
 */
namespace Skybound.Syntax.Css {
	public enum CssFeatureJunctionOperator {
		And = 0,
		Or = 1
	}
}
