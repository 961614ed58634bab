namespace Skybound.Cairo
{
	/// <summary>
	/// Specifies the order or orientation of pixels on a pixel display.
	/// </summary>
	public enum SubpixelOrder
	{
		/// <summary>
		/// The default, usually equivalent to <see cref="Rgb"/>.
		/// </summary>
		Default,
		
		/// <summary>
		/// The pixel is comprised of red, green, and blue elements arranged horizontally, in that order.
		/// </summary>
		Rgb,
		
		/// <summary>
		/// The pixel is comprised of blue, green, and red elements arranged horizontally, in that order.
		/// </summary>
		Bgr,
		
		/// <summary>
		/// The pixel is comprised of red, green, and blue elements arranged vertically, in that order.
		/// </summary>
		Vrgb,
		
		/// <summary>
		/// The pixel is comprised of blue, green, and red elements arranged vertically, in that order.
		/// </summary>
		Vbgr
	}
}
