namespace Skybound.Cairo
{
	/// <summary>
	/// Defines the slant of a font.
	/// </summary>
	enum CairoFontSlant
	{
		/// <summary>
		/// Upright font style.
		/// </summary>
		Normal = 0,
		
		/// <summary>
		/// Italic font style.
		/// </summary>
		Italic = 1,
		
		/// <summary>
		/// Oblique font style.
		/// </summary>
		Oblique = 2
	}
}
