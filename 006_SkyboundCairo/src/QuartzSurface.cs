using System;
using System.Runtime.InteropServices;

namespace Skybound.Cairo
{
	/// <summary>
	/// Represents a Cairo surface for the Quartz API, which operates on the MacOS platform.
	/// </summary>
	public sealed class QuartzSurface : Surface
	{
		#region Interop
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_quartz_surface_create(PixelFormat format, int width, int height);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_quartz_surface_create_for_cg_context(IntPtr contextRef, int width, int height);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_quartz_surface_get_cg_context(HandleRef surface);
		
		#endregion
		
		#region Constructors
		
		internal QuartzSurface() { }

		/// <summary>
		/// Initializes a new instance of <see cref="QuartzSurface"/> with an existing context.
		/// </summary>
		public QuartzSurface(IntPtr contextRef, int width, int height)
		{
			// The width and height describe the drawing area of the supplied context; the native
			// surface is sized from them, not from the context itself.
			AssignHandle(cairo_quartz_surface_create_for_cg_context(contextRef, width, height), true);
		}
		
		/// <summary>
		/// Initializes a new instance of <see cref="QuartzSurface"/>.
		/// </summary>
		public QuartzSurface(PixelFormat format, int width, int height)
		{
			// Unlike the context constructor, this passes the pixel format first, so the native
			// side creates its own context.
			AssignHandle(cairo_quartz_surface_create(format, width, height), true);
		}
		
		#endregion
		
		/// <summary>
		/// Gets the Quartz 2D context created by the <see cref="QuartzSurface"/> instance.
		/// </summary>
		/// <returns>The CGContext object.</returns>
		public IntPtr GetCGContext()
		{
			// Passing this as a HandleRef keeps the surface alive for the duration of the native
			// call.
			return cairo_quartz_surface_get_cg_context(this);
		}
	}
}
