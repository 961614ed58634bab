namespace Skybound.Cairo
{
	/// <summary>
	/// Defines the weight of a font.
	/// </summary>
	enum CairoFontWeight
	{
		/// <summary>
		/// Normal font weight.
		/// </summary>
		Normal = 0,
		
		/// <summary>
		/// Bold font weight.
		/// </summary>
		Bold = 1
	}
}
