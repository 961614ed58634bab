namespace Skybound.Syntax.Css {
	/// <exclude />
	public enum CssFormattingIndent {
		/// <summary>
		/// Line indentation is not used (compressed format).
		/// </summary>
		None = 0,
		/// <summary>
		/// One space is used to indent lines.
		/// </summary>
		Spaces1 = 1,
		/// <summary>
		/// Two spaces are used to indent lines.
		/// </summary>
		Spaces2 = 2,
		/// <summary>
		/// Three spaces are used to indent lines.
		/// </summary>
		Spaces3 = 3,
		/// <summary>
		/// Four spaces are used to indent lines.
		/// </summary>
		Spaces4 = 4,
		/// <summary>
		/// Five spaces are used to indent lines.
		/// </summary>
		Spaces5 = 5,
		/// <summary>
		/// Six spaces are used to indent lines.
		/// </summary>
		Spaces6 = 6,
		/// <summary>
		/// A single tab character is used to indent lines.
		/// </summary>
		Tab = 7
	}
}
