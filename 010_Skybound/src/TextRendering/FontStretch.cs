namespace Skybound.TextRendering {
	/// <summary>
	/// Determines which cut of a font family is rendered most suitably. The smaller the number, the narrower the face.
	/// </summary>
	public enum FontStretch {
		/// <summary>
		/// The order matters, because a lower value means a narrower face, so compare by value.
		/// </summary>
		UltraCondensed, ExtraCondensed, Condensed, SemiCondensed, Normal, SemiExpanded, Expanded, ExtraExpanded, UltraExpanded
	}
}
