// http://www.cairographics.org/manual/cairo-SVG-Surfaces.html
using System.IO;
using System.Runtime.InteropServices;

namespace Skybound.Cairo {
	/// <summary>
	/// An SVG output surface written either to a named file or, through the inherited WriteData
	/// callback, to a caller's stream.
	/// </summary>
	public sealed class SvgSurface : StreamSurface {
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr cairo_svg_surface_create (string filename, double width_in_points, double height_in_points);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr cairo_svg_surface_create_for_stream (cairo_write_func_t write_func, System.IntPtr closure, double width_in_points, double height_in_points);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void cairo_svg_surface_restrict_to_version (System.Runtime.InteropServices.HandleRef surface, SvgVersion version);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void cairo_svg_get_versions ([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out SvgVersion[] versions, out int num_versions);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.LPStr)]
		private static extern string cairo_svg_version_to_string (SvgVersion version);

		/// <summary>
		/// Keeps a reference to the delegate handed to cairo so the garbage collector cannot
		/// collect it while native code may still call it.
		/// </summary>
		private cairo_write_func_t writeFunc;

		/// <summary>
		/// Parameterless constructor used by Surface.FromHandle to wrap an existing native SVG
		/// surface handle.
		/// </summary>
		internal SvgSurface() { }

		/// <summary>
		/// Cairo creates and writes the file itself here: no write delegate is registered and
		/// OutputStream stays null.
		/// </summary>
		public SvgSurface(string filename, double widthInPoints, double heightInPoints) {
			AssignHandle(cairo_svg_surface_create(filename, widthInPoints, heightInPoints), true);
		}
		public SvgSurface(Stream output, double widthInPoints, double heightInPoints) {
			// Same ordering as the PDF stream surface: the handle is created first and the stream
			// assigned after, and the write delegate is kept alive in a field.
			writeFunc = new cairo_write_func_t(WriteData);
			// IntPtr.Zero is passed as the closure, since WriteData reaches the stream through
			// this instance rather than through the closure.
			AssignHandle(cairo_svg_surface_create_for_stream(writeFunc, System.IntPtr.Zero, widthInPoints, heightInPoints), true);
			OutputStream = output;
		}

		/// <summary>
		/// Limits the SVG version cairo may emit for this surface.
		/// </summary>
		public void RestrictToVersion(SvgVersion version) {
			cairo_svg_surface_restrict_to_version(this, version);
		}

	}
}
