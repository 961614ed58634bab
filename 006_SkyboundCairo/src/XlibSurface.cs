using System;
using System.Runtime.InteropServices;

namespace Skybound.Cairo
{
	/// <summary>
	/// Represents a Cairo surface for the Xlib backend for X servers.
	/// </summary>
	public sealed class XlibSurface : Surface
	{
		#region Interop
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_xlib_surface_create(IntPtr display, IntPtr drawable, IntPtr visual, int width, int height);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_xlib_surface_create_for_bitmap(IntPtr display, IntPtr bitmap, IntPtr screen, int width, int height);
		
		/// <summary>
		/// Width and height are passed straight through with no range check on the managed side.
		/// </summary>
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_xlib_surface_set_size(HandleRef surface, int width, int height);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_xlib_surface_get_display(HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_xlib_surface_get_screen(HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_xlib_surface_set_drawable(HandleRef surface, IntPtr Drawable, int width, int height);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_xlib_surface_get_drawable(HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_xlib_surface_get_visual(HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int cairo_xlib_surface_get_width(HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int cairo_xlib_surface_get_height(HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int cairo_xlib_surface_get_depth(HandleRef surface);
		
		#endregion
		
		#region Constructors
		
		internal XlibSurface()
		{
		}

		/// <summary>
		/// Initializes a new instance of <see cref="XlibSurface"/>.
		/// </summary>
		public XlibSurface(IntPtr display, IntPtr drawable, IntPtr visual, int width, int height)
		{
			// Ownership of the returned native surface moves to this wrapper through AssignHandle.
			AssignHandle(cairo_xlib_surface_create(display, drawable, visual, width, height), true);
		}
		
		#endregion
		
		/// <summary>
		/// Sets the size of the drawing area for the <see cref="XlibSurface"/> instance.
		/// </summary>
		public void SetSize(int width, int height)
		{
			// Call this when the target drawable is resized, since the surface does not learn the
			// new size by itself.
			cairo_xlib_surface_set_size(this, width, height);
		}
		
		/// <summary>
		/// Gets the display for the <see cref="XlibSurface"/> instance.
		/// </summary>
		public IntPtr GetDisplay()
		{
			return cairo_xlib_surface_get_display(this);
		}
		
		/// <summary>
		/// Gets the screen for the <see cref="XlibSurface"/> instance.
		/// </summary>
		public IntPtr GetScreen()
		{
			return cairo_xlib_surface_get_screen(this);
		}
		
		/// <summary>
		/// Gets the drawable in use by the <see cref="XlibSurface"/> instance.
		/// </summary>
		public IntPtr GetDrawable()
		{
			return cairo_xlib_surface_get_drawable(this);
		}
		
		/// <summary>
		/// Sets the drawable in use by the <see cref="XlibSurface"/> instance.
		/// </summary>
		public void SetDrawable(IntPtr drawable, int width, int height)
		{
			// The new drawable replaces the current target, and its width and height must be
			// supplied because the surface cannot query them here.
			cairo_xlib_surface_set_drawable(this, drawable, width, height);
		}
		
		/// <summary>
		/// Gets the X visual in use by the <see cref="XlibSurface"/> instance.
		/// </summary>
		public IntPtr GetVisual()
		{
			return cairo_xlib_surface_get_visual(this);
		}
		
		/// <summary>
		/// Gets the width of the current drawing area of the target drawable in the <see cref="XlibSurface"/> instance.
		/// </summary>
		public int Width
		{ get { return cairo_xlib_surface_get_width(this); } }

		/// <summary>
		/// Gets the height of the current drawing area of the target drawable in the <see cref="XlibSurface"/> instance.
		/// </summary>
		public int Height
		{ get { return cairo_xlib_surface_get_height(this); } }

		/// <summary>
		/// Gets the bit depth of the target drawable in the <see cref="XlibSurface"/> instance.
		/// </summary>
		public int Depth
		{ get { return cairo_xlib_surface_get_depth(this); } }
	}
}
