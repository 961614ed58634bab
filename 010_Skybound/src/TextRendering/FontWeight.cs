namespace Skybound.TextRendering {
	/// <summary>
	/// Represents the degrees of light to dark characters in fonts.
	/// </summary>
	public enum FontWeight {
		/// <summary>
		/// Many aliases share one value, so a value turned into a string may not give the name that
		/// was written.
		/// </summary>
		Thin, HairLine = Thin, UltraLight, ExtraLight = UltraLight, Light, Normal, Regular = Normal, Book = Normal, Roman = Normal, Plain = Normal, Standard = Normal, Medium, SemiBold, DemiBold = SemiBold, Demi = SemiBold, Bold, Bd = Bold, ExtraBold, UltraBold = ExtraBold, Heavy, Black = Heavy, UltraBlack = Heavy, ExtraBlack = Heavy, Fat = Heavy, Poster = Heavy
	}
}
