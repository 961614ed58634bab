/*
 * Enumerates seven kinds of BNF expression, numbered from zero to six.
 */
namespace Skybound.Syntax.Bnf {
	public enum BnfExpressionType {
		Sequence = 0,
		LookAhead = 1,
		Repeat = 2,
		Name = 3,
		Literal = 4,
		Rule = 5,
		Custom = 6
	}
}
