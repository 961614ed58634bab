using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Skybound.Cairo
{
	/// <summary>
	/// Represents a base Cairo surface for the Win32 API.
	/// </summary>
	public sealed class Win32Surface : Surface
	{
		#region Interop
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_win32_surface_create(IntPtr hdc);

		/// <summary>
		/// Argument order here is format, width, height, which differs from the public
		/// constructor's width, height, format.
		/// </summary>
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_win32_surface_create_with_dib(PixelFormat format, int width, int height);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_win32_surface_create_with_ddb(IntPtr hdc, PixelFormat format, int width, int height);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_win32_printing_surface_create(IntPtr hdc);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_win32_surface_get_dc(HandleRef surface);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_win32_surface_get_image(HandleRef surface);
		
		#endregion

		#region Constructors
		
		internal Win32Surface() { }

		/// <summary>
		/// Initializes a new instance of <see cref="Win32Surface"/> with a Windows GDI device context.
		/// </summary>
		/// <param name="hdc">A pointer to an existing Windows GDI device context.</param>
		public Win32Surface(IntPtr hdc)
		{
			// The native call returns a surface pointer that AssignHandle takes ownership of; the
			// true flag marks it as owned by this wrapper.
			AssignHandle(cairo_win32_surface_create(hdc), true);
		}
		
		/// <summary>
		/// Initializes a new instance of <see cref="Win32Surface"/> as a DIB.
		/// </summary>
		public Win32Surface(int width, int height, PixelFormat format)
		{
			// The parameters are reordered to match the native signature; swapping them would pass
			// the width as the pixel format.
			AssignHandle(cairo_win32_surface_create_with_dib(format, width, height), true);
		}
		
		/// <summary>
		/// Initializes a new instance of <see cref="Win32Surface"/> using a GDI device-dependent bitmap.
		/// </summary>
		public Win32Surface(int width, int height, IntPtr hdc, PixelFormat format)
		{
			// The native call takes the device context first, so the constructor's width and
			// height are moved after it.
			AssignHandle(cairo_win32_surface_create_with_ddb(hdc, format, width, height), true);
		}
		
		#endregion
		
		/// <summary>
		/// Gets the device context for the Win32 <see cref="Surface"/>, if it was created from one.
		/// </summary>
		/// <returns>The HDC, or <c>IntPtr.Zero</c> if the surface was not created from one.</returns>
		public IntPtr GetDC()
		{
			// The HandleRef conversion keeps this wrapper reachable until the native call returns.
			return cairo_win32_surface_get_dc(this);
		}
		
		/// <summary>
		/// Gets the underlying image of the Win32 surface, if it supports it.
		/// </summary>
		public ImageSurface GetImage()
		{
			IntPtr handle = cairo_win32_surface_get_image(this);
			// A zero handle means the surface has no underlying image, so null is returned instead
			// of wrapping an empty handle.
			if(handle != IntPtr.Zero)
				return (ImageSurface)FromHandle(handle);
			else
				return null;
		}
	}
}
