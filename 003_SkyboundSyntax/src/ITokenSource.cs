/*
 * Exposes a read-only token list and maps a position to its line information.
 */
using System;
using System.Collections.Generic;

namespace Skybound.Syntax {
	public interface ITokenSource {
		IReadOnlyList<Token> Tokens { get; }
		TokenLineInfo GetLineInfo(Int32 position);
	}
}
