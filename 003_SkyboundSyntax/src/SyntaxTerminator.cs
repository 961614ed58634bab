namespace Skybound.Syntax {
	/// <exclude />
	public enum SyntaxTerminator {
		/// <summary>
		/// This node is terminated by a semicolon.
		/// </summary>
		Semicolon = 0,
		/// <summary>
		/// This node is terminated by an opening or closing curly-brace.
		/// </summary>
		CurlyBraces = 1,
		/// <summary>
		/// This node is not terminated at all.
		/// </summary>
		None = 2
	}
}
