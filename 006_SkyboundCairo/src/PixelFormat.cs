namespace Skybound.Cairo
{
	/// <summary>
	/// Defines formats of pixel data.
	/// </summary>
	public enum PixelFormat
	{
		/// <summary>
		/// 1 bits per pixel with no meaningful color.
		/// </summary>
		A1 = 3,
		
		/// <summary>
		/// 8 bits per pixel with no meaningful color.
		/// </summary>
		A8 = 2,
		
		/// <summary>
		/// A native machine-independent format with 8-bit red, green, and blue color channels, and 8-bit alpha.
		/// </summary>
		Argb32 = 0,
		
		/// <summary>
		/// A native machine-independent format with 8-bit red, green and blue color channels and no alpha channel.
		/// </summary>
		Rgb24 = 1
	}
}
