namespace Skybound.Cairo
{
	/// <summary>
	/// Defines the content of a <see cref="Surface"/>.
	/// </summary>
	public enum SurfaceContent
	{
		/// <summary>
		/// The surface will hold alpha content.
		/// </summary>
		Alpha = 0x2000,
		
		/// <summary>
		/// The surface will hold color content exclusively.
		/// </summary>
		Color = 0x1000,
		
		/// <summary>
		/// The surface will hold color and alpha content.
		/// </summary>
		ColorAlpha = Color | Alpha
	}
}
