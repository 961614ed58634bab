namespace Skybound.TextRendering {
	/// <summary>
	/// Specifies the display style of a font (normal, italic, or oblique).
	/// </summary>
	public enum FontStyle {
		/// <summary>
		/// The aliases share values, so Italic equals Cursive and converting to a string can give
		/// either name.
		/// </summary>
		Normal, Cursive, Kursiv = Cursive, Italic = Cursive, Oblique, Slanted = Oblique, Incline = Oblique
	}
}
