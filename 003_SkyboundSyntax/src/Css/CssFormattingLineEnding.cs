namespace Skybound.Syntax.Css {
	/// <exclude />
	public enum CssFormattingLineEnding {
		/// <summary>
		/// The *nix-style LF line ending, common to most modern platforms.
		/// </summary>
		Unix = 0,
		/// <summary>
		/// The Windows-style CRLF line ending, common to older Windows platforms.
		/// </summary>
		Windows = 1
	}
}
