namespace Skybound.Cairo
{
	/// <summary>
	/// Defines the font hinting modes for scaled fonts.
	/// </summary>
	public enum HintStyle
	{
		/// <summary>
		/// Use the default hint style for font backend and target device.
		/// </summary>
		Default,
		
		/// <summary>
		/// Do not hint outlines.
		/// </summary>
		None,

		/// <summary>
		/// Hint outlines slightly to improve contrast and fit to pixel grid.
		/// </summary>
		Slight,

		/// <summary>
		/// Hint outlines with medium strength giving a compromise between fidelity and contrast.
		/// </summary>
		Medium,

		/// <summary>
		/// Hint outlines to fit the pixel grid as much as possible for highest contrast.
		/// </summary>
		Full
	}
}
