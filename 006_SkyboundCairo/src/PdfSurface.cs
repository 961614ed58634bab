// http://www.cairographics.org/manual/cairo-PDF-Surfaces.html

using System;
using System.IO;
using System.Runtime.InteropServices;
using Skybound.Interop;

namespace Skybound.Cairo {
	public sealed class PdfSurface : StreamSurface {
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr cairo_pdf_surface_create ([MarshalAs(UnmanagedType.LPStr)] string filename, double width_in_points, double height_in_points);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr cairo_pdf_surface_create_for_stream (cairo_write_func_t write_func, IntPtr closure, double width_in_points, double height_in_points);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void cairo_pdf_surface_set_size (HandleRef surface, double width_in_points, double height_in_points);

		private cairo_write_func_t writeFunc;

		internal PdfSurface() { }

		public PdfSurface(String filename, double widthInPoints, double heightInPoints) {
			AssignHandle(cairo_pdf_surface_create(filename, widthInPoints, heightInPoints), true);
		}
		public PdfSurface(Stream output, double widthInPoints, double heightInPoints) {
			// OutputStream is set after the handle is created, so cairo must not call WriteData
			// before it is assigned. The delegate is kept alive in a field so that it
			// outlives the surface.
			writeFunc = new cairo_write_func_t(WriteData);
			AssignHandle(cairo_pdf_surface_create_for_stream(writeFunc, IntPtr.Zero, widthInPoints, heightInPoints), true);
			OutputStream = output;
		}

		public void SetSize(double widthInPoints, double heightInPoints) {
			// Page size is in points, where 1 point is 1/72 inch, and applies to the next page
			// started.
			cairo_pdf_surface_set_size(this, widthInPoints, heightInPoints);
		}
	}
}
