/*
 * Signature for a function that parses from a TokenReader and returns a BnfResult.
 */
using System.Linq.Expressions;

namespace Skybound.Syntax.Bnf {
	public delegate BnfResult BnfCompiledFunction(TokenReader reader);
}
