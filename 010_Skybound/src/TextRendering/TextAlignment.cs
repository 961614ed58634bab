namespace Skybound.TextRendering {
	/// <summary>
	/// Represents a horizontal alignment of text within a layout rectangle.
	/// </summary>
	public enum TextAlignment {
		/// <summary>
		/// Left is 0 and so is the default.
		/// </summary>
		Left, Center, Right
	}
}
