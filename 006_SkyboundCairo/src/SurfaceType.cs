namespace Skybound.Cairo
{
	/// <summary>
	/// Defines the types for a <see cref="Surface"/>.
	/// </summary>
	public enum SurfaceType
	{
		/// <summary>
		/// Surface wraps and manages an in-memory image buffer.
		/// </summary>
		Image,
		
		/// <summary>
		/// Surface is a PDF document.
		/// </summary>
		Pdf,
		
		/// <summary>
		/// Surface is a PostScript document.
		/// </summary>
		PS,
		
		/// <summary>
		/// Surface is an X Window System surface.
		/// </summary>
		Xlib,
		
		/// <summary>
		/// Surface is an X Window System Core Interface surface.
		/// </summary>
		Xcb,
		
		/// <summary>
		/// Surface is a Glitz surface.
		/// </summary>
		Glitz,
		
		/// <summary>
		/// Surface is a macOS Quartz CGContextRef surface.
		/// </summary>
		Quartz,
		
		/// <summary>
		/// Surface is for Windows GDI.
		/// </summary>
		Win32,
		
		/// <summary>
		/// Surface is for the BeOS drawing library.
		/// </summary>
		BeOS,
		
		/// <summary>
		/// Surface is for DirectFB.
		/// </summary>
		DirectFB,
		
		/// <summary>
		/// Surface is an SVG document.
		/// </summary>
		Svg
	}
}
