using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Skybound.Cairo {
	/// <summary>
	/// A drawing surface backed by pixel data in memory.
	/// </summary>
	[Serializable]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public sealed class ImageSurface : Surface, ISerializable {
		// http://www.cairographics.org/manual/cairo-image-surfaces.html

#region Methods in cairo-cairo-surface.h
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int cairo_format_stride_for_width (PixelFormat format, int width);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr cairo_image_surface_create (PixelFormat format, int width, int height);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr cairo_image_surface_create_for_data (IntPtr data, PixelFormat format, int width, int height, int stride);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr cairo_image_surface_get_data (HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern PixelFormat cairo_image_surface_get_format (HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int cairo_image_surface_get_width (HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int cairo_image_surface_get_height (HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int cairo_image_surface_get_stride (HandleRef surface);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr cairo_image_surface_create_from_png ([MarshalAs(UnmanagedType.LPStr)] string filename);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr cairo_image_surface_create_from_png_stream (Surface.cairo_read_func_t read_func, IntPtr closure);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern CairoStatus cairo_surface_write_to_png (HandleRef surface, [MarshalAs(UnmanagedType.LPStr)] string filename);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern CairoStatus cairo_surface_write_to_png_stream (HandleRef surface, Surface.cairo_write_func_t write_func, IntPtr closure);
#endregion
#region Constructors
		internal ImageSurface(SerializationInfo info, StreamingContext context) {
			// Walks the entries by hand and takes any key named "Data", ignoring case.
			var enumerator = info.GetEnumerator(); // foreach() doesn't work with Mono
			if (enumerator!=null) { while (enumerator.MoveNext()) {
				// Entries with a null payload are skipped, leaving the surface with no handle.
				if (String.Equals(enumerator.Name, "Data", StringComparison.OrdinalIgnoreCase) && (byte[])enumerator.Value != null) {
					using (var stream = new MemoryStream((byte[])enumerator.Value)) {
						// A new handle is assigned for every matching entry, so if there are
						// several, the last one wins.
						AssignHandle(LoadPngIntoHandle(stream), true);
					}
				}
			} }
		}
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
			using (var stream = new MemoryStream()) {
				// The PNG round trip keeps only the pixel data; the pixel scale tag is not
				// serialized.
				SavePng(stream);
				info.AddValue("Data", stream.ToArray(), typeof(byte[]));
			}
		}
		internal ImageSurface() { }
		/// <summary>
		/// Creates an ImageSurface without any pixel data.
		/// </summary>
		public ImageSurface(PixelFormat format, int width, int height) {
			AssignHandle(cairo_image_surface_create(format, width, height), true);
		}

		/// <summary>
		/// Creates an ImageSurface by directly accessing the given pixel buffer.
		/// </summary>
		public ImageSurface(PixelFormat format, int width, int height, int stride, IntPtr data) {
			AssignHandle(cairo_image_surface_create_for_data(data, format, width, height, stride), true);
		}

		public ImageSurface(Surface copyFrom, PixelFormat format, RectD sourceRect)
		  : this(format, (int)sourceRect.Width, (int)sourceRect.Height) {
			// Copying is skipped if allocation failed, so the error surface is returned uncopied.
			if (copyFrom!=null && Status==CairoStatus.Success) {
				using (var context = new DrawingContext(this)) {
					// The negative offset moves the source rectangle's corner to the origin of
					// this image.
					context.SetSource(copyFrom, -sourceRect.X, -sourceRect.Y);
					// Source replaces pixels, including alpha, instead of blending them over the
					// empty image.
					context.CompositingOperator = CompositingOperator.Source;
					context.Paint();
				}
			}
		}
#endregion
#region Image loading
		/// <summary>
		/// The returned <see cref="ImageSurface"/> may use a bit-depth other than 32.
		/// </summary>
		public static ImageSurface LoadPng(string path) {
			// A missing or corrupt file gives a non-null error surface rather than a null pointer,
			// so Status must be checked.
			var surface = Surface.FromHandle(cairo_image_surface_create_from_png(path)); // Creates an error surface on failure
			if (surface.Status!=CairoStatus.Success)
				throw new Exception("An error occured while loading \""+path+"\": "+surface.Status.ToString());

			// Returns null if cairo ever reports a non-image type here.
			return surface as ImageSurface;
		}
		public static ImageSurface LoadPng(Stream pngfile) {
			Require.NotNull(pngfile, "pngfile");
			var surface = Surface.FromHandle(LoadPngIntoHandle(pngfile)); // Creates an error surface on failure
			if (surface.Status!=CairoStatus.Success) throw new Exception("An error occured while loading the PNG file from the stream: "+surface.Status.ToString());

			return surface as ImageSurface;
		}
		private static IntPtr LoadPngIntoHandle(Stream pngfile) {
			// The stream's Length and Position must be readable, so non-seekable streams can't be
			// used.
			return cairo_image_surface_create_from_png_stream((closure, data, length) => {
				// Reads no more than what remains, so a short file cannot fill the native buffer.
				var buffer = new byte[Math.Min((int)(pngfile.Length-pngfile.Position), length)];
				int readLength = 0, chunk;
				while (readLength < buffer.Length && (chunk = pngfile.Read(buffer, readLength, buffer.Length-readLength)) > 0)
					readLength += chunk;
				Marshal.Copy(buffer, 0, data, readLength);

				// A read error is reported when fewer bytes were read than requested.
				if (readLength < length) return CairoStatus.ReadError;
				return CairoStatus.Success;
			}, new IntPtr(5));
		}
#endregion
#region Image saving
		public void SavePng(string path) {
			// A failed write is reported as an exception.
			var status = cairo_surface_write_to_png(this, path);
			if (status!=CairoStatus.Success)
				throw new Exception("An error occured while saving \""+path+"\": "+status.ToString());
		}
		public void SavePng(Stream pngfile) {
			// Each chunk cairo produces is copied to a managed buffer and written to the caller's
			// stream, which stays open afterward.
			Exception writeError = null;
			cairo_surface_write_to_png_stream(this, (closure, data, length) => {
				var buffer = new byte[length];
				Marshal.Copy(data, buffer, 0, length);

				try {
					pngfile.Write(buffer, 0, length);
				} catch (Exception e) {
					// Exceptions must not cross into native code; a write error is reported instead
					// and the exception is thrown again once cairo has returned.
					writeError = e;
					return CairoStatus.WriteError;
				}
				return CairoStatus.Success;
			}, IntPtr.Zero);
			if (writeError!=null) throw writeError;
		}
		public override void SavePng(string path, int width, int height) {
			// width and height are ignored; the whole image is written.
			SavePng(path); // we'll assume that width and height are the surface's width and height
		}

#endregion
#region Properties

		/// <summary>
		/// Gets the color format supported by this drawing surface.
		/// </summary>
		public PixelFormat Format {
			get { return cairo_image_surface_get_format(this); }
		}

		/// <summary>
		/// Gets the image's width.
		/// </summary>
		public int Width {
			get { return cairo_image_surface_get_width(this); }
		}

		/// <summary>
		/// Gets the image's height.
		/// </summary>
		public int Height {
			get { return cairo_image_surface_get_height(this); }
		}

		/// <summary>
		/// Provides the number of bytes between rows of pixels.
		/// </summary>
		[Browsable(false)]
		public int Stride {
			get { return cairo_image_surface_get_stride(this); }
		}

		public IntPtr GetDataPointer() {
			return cairo_image_surface_get_data(this);
		}
#endregion
#region Pixel scaling (for retina resolution support)
		/// <summary>
		/// The new method hides the base one so that chained calls keep the ImageSurface type.
		/// </summary>
		public new ImageSurface SetPixelScale(float scale) { // hide parent methods
			base.SetPixelScale(scale);
			return this;
		}
#endregion
	}
}
