/*
 * Internal callback that reads from a TokenReader and writes into a supplied BnfResult.
 */
namespace Skybound.Syntax.Bnf {
	internal delegate void BnfLibraryFunction(TokenReader reader, BnfResult result);
}
