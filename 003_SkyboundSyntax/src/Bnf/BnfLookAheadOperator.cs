namespace Skybound.Syntax.Bnf {
	/// <summary>
	/// Lists the LookAhead operators.
	/// </summary>
	public enum BnfLookAheadOperator {
		/// <summary>
		/// Not succeeds when the inner expression fails; Peek requires a match.
		/// </summary>
		Not = 0,
		Peek = 1
	}
}
