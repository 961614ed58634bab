namespace Skybound.TextRendering {
	/// <summary>
	/// Determines if the font cut should be rendered with lowercase characters represented by smaller capital letters.
	/// </summary>
	public enum FontVariant {
		/// <summary>
		/// Normal is 0 and so is the default.
		/// </summary>
		Normal, SmallCaps
	}
}
