namespace Skybound.Syntax.Bnf {
	/// <summary>
	/// Lists the Sequence operators.
	/// </summary>
	public enum BnfSequenceOperator {
		/// <summary>
		/// Ways a sequence combines its items.
		/// </summary>
		LongestOneOf = 0,
		OneOf = 1,
		OneOrMoreOf = 2,
		AllOf = 3,
		Then = 4
	}
}
