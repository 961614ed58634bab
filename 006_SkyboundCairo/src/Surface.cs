using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Skybound.Interop;

namespace Skybound.Cairo {
	public class Surface : CairoObject, IDrawingSource {
		// http://www.cairographics.org/manual/cairo-cairo-surface-t.html

#region Delegates
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate CairoStatus cairo_read_func_t (IntPtr closure, IntPtr data, int length);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate CairoStatus cairo_write_func_t (IntPtr closure, IntPtr data, int length);
#endregion
#region Methods in cairo-cairo-surface.h

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr cairo_surface_create_similar (HandleRef cairo_surface_t, SurfaceContent content, int width, int height);
	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_reference (IntPtr cairo_surface_t);
	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_destroy (IntPtr cairo_surface_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern CairoStatus cairo_surface_status (HandleRef cairo_surface_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_finish (HandleRef cairo_surface_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_flush (HandleRef cairo_surface_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_get_font_options (HandleRef cairo_surface_t, HandleRef cairo_font_options_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern SurfaceContent cairo_surface_get_content (HandleRef cairo_surface_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_mark_dirty (HandleRef cairo_surface_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_mark_dirty_rectangle (HandleRef cairo_surface_t, int x, int y, int width, int height);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_set_device_offset (HandleRef cairo_surface_t, double x_offset, double y_offset);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_get_device_offset (HandleRef cairo_surface_t, out double x_offset, out double y_offset);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_set_fallback_resolution (HandleRef cairo_surface_t, double x_pixels_per_inch, double y_pixels_per_inch);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_get_fallback_resolution (HandleRef cairo_surface_t, out double x_pixels_per_inch, out double y_pixels_per_inch);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern SurfaceType cairo_surface_get_type (HandleRef cairo_surface_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern int cairo_surface_get_reference_count (HandleRef cairo_surface_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern int cairo_surface_set_user_data (HandleRef cairo_surface_t, IntPtr key, IntPtr user_data, IntPtr destroy);
	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr cairo_surface_get_user_data (HandleRef cairo_surface_t, IntPtr key);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_copy_page (HandleRef cairo_surface_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void cairo_surface_show_page (HandleRef cairo_surface_t);

	[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern bool cairo_surface_has_show_text_glyphs (HandleRef cairo_surface_t);

#endregion
#region Static members

		/// <summary>
		/// Wraps a native surface handle in the managed class matching its backend type, so callers
		/// can downcast (for example to ImageSurface) after loading or creating a surface natively.
		/// </summary>
		public static Surface FromHandle(IntPtr cairo_surface_t) {
			// A HandleRef with a null wrapper is used because no managed object exists yet for
			// this pointer.
			switch (cairo_surface_get_type(new HandleRef(null, cairo_surface_t))) {
				case SurfaceType.Image:
					// GetInstance is given a factory per type; the factory only runs when no
					// wrapper is already registered for this handle.
					return HandleObject.GetInstance(cairo_surface_t, new HandleObject.CreateInstance(() => new ImageSurface())) as Surface;
				case SurfaceType.Pdf:
					return HandleObject.GetInstance(cairo_surface_t, new HandleObject.CreateInstance(() => new PdfSurface())) as Surface;
				case SurfaceType.Svg:
					return HandleObject.GetInstance(cairo_surface_t, new HandleObject.CreateInstance(() => new SvgSurface())) as Surface;
				case SurfaceType.Win32:
					return HandleObject.GetInstance(cairo_surface_t, new HandleObject.CreateInstance(() => new Win32Surface())) as Surface;
				case SurfaceType.Quartz:
					return HandleObject.GetInstance(cairo_surface_t, new HandleObject.CreateInstance(() => new QuartzSurface())) as Surface;
				// Backends without a dedicated class still get a usable base Surface rather than
				// failing.
				default:
					return HandleObject.GetInstance(cairo_surface_t, new HandleObject.CreateInstance(() => new Surface())) as Surface;
			}
		}
#endregion
#region Constructors
	public Surface() { }
#endregion

		internal override HandleObject.HandleObjectMethods ObjectMethods
		{
			get { return _ObjectMethods; }
		}
		/// <summary>
		/// Shared by every surface wrapper: the native destroy/reference pair drives lifetime, and
		/// the user-data pair backs the pixel scale tag.
		/// </summary>
		private static HandleObject.HandleObjectMethods _ObjectMethods = new HandleObject.HandleObjectMethods() {
			Destroy = cairo_surface_destroy,
			Reference = cairo_surface_reference,

			SetUserData = cairo_surface_set_user_data,
			GetUserData = cairo_surface_get_user_data
		};
		/// <summary>
		/// The new surface inherits the source's pixel scale, so a 2x surface yields a 2x similar
		/// surface.
		/// </summary>
		public static Surface CreateSimilar(Surface surface, SurfaceContent content, int width, int height) {
			// If the native call returns an error surface, FromHandle still wraps it and the pixel
			// scale is still applied; callers should check Status.
			return FromHandle(cairo_surface_create_similar(surface, content, width, height)).SetPixelScale(surface.GetPixelScale());
		}

		/// <summary>
		/// Returns a Surface of the most tuned up platform-specific type that contains the requested pixel format.
		/// </summary>
		public static Surface CreatePlatformSpecific(int width, int height, SurfaceContent contentType) {
			// Windows and Mac get native-backed surfaces; every other OS falls through to plain
			// in-memory image surfaces.
			if (Platform.OS == PlatformOS.Windows) {
				// Alpha-only content stays an A8 image surface even on Windows, since the Win32
				// surface is only created with Rgb24 or Argb32.
				if (contentType == SurfaceContent.Alpha) return new ImageSurface(PixelFormat.A8, width, height); // GDI uses ARGB or RGB; doesn't support alpha
				if (contentType == SurfaceContent.Color) return new Win32Surface(width, height, PixelFormat.Rgb24);
				// Any content value other than Alpha or Color, such as color plus alpha, gets a
				// 32-bit format with alpha.
				return new Win32Surface(width, height, PixelFormat.Argb32);
			}
			if (Platform.OS == PlatformOS.Mac) {
				if (contentType == SurfaceContent.Alpha) return new QuartzSurface(PixelFormat.A8, width, height);
				if (contentType == SurfaceContent.Color) return new QuartzSurface(PixelFormat.Rgb24, width, height);
				return new QuartzSurface(PixelFormat.Argb32, width, height);
			}

			// Fallback mapping used on every other OS: Alpha to A8, Color to Rgb24, anything else
			// to Argb32.
			if (contentType == SurfaceContent.Alpha) return new ImageSurface(PixelFormat.A8, width, height);
			if (contentType == SurfaceContent.Color) return new ImageSurface(PixelFormat.Rgb24, width, height);
			return new ImageSurface(PixelFormat.Argb32, width, height);
		}

		public override CairoStatus Status {
			get { return cairo_surface_status(this); }
		}

		/// <summary>
		/// This function returns the type of the backend used to create a surface.
		/// </summary>
		[Browsable(false)]
		public SurfaceType SurfaceType {
			get { return cairo_surface_get_type(this); }
		}

		/// <summary>
		/// This function finishes the surface and drops all references to external resources.
		/// For example, for the Xlib backend it means that cairo will no longer access the drawable, which can be freed.
		/// After calling this function, the surface is in an InvalidStatus state.
		/// Future attempts to use this surface will put it in an error state and will not have any effect., such as calls to SurfaceCreateSimilar, will fail.
		/// </summary>
		public void Finish() {
			cairo_surface_finish(this);
		}

		/// <summary>
		/// Any pending drawing for the surface will be flushed.
		/// </summary>
		public void Flush() {
			cairo_surface_flush(this);
		}

		/// <summary>
		/// Retrieves the default font rendering options for the surface.
		/// This allows display surfaces to report the correct subpixel order for rendering on them,
		/// image surfaces to report the correct font antialiasing mode.
		/// </summary>
		[Browsable(false)]
		public FontOptions FontOptions {
			get {
				// A fresh options object is filled in by the native call, so each read returns a
				// separate snapshot that later changes to the surface do not update.
				FontOptions options = new FontOptions();
				cairo_surface_get_font_options(this, options);
				return options;
			}
		}

		[Browsable(false)]
		public SurfaceContent Content {
			get { return cairo_surface_get_content(this); }
		}

		/// <summary>
		/// Tells cairo that drawing has been done to surface using means other than cairo,
		/// and that cairo should re-read any cached areas. Note that you must call Flush() before doing such drawing.
		/// </summary>
		public void MarkDirty() {
			cairo_surface_mark_dirty(this);
		}

		/// <summary>
		/// Like cairo_surface_mark_dirty(), but drawing has been done only to the specified rectangle,
		/// so that cairo can retain cached contents for other parts of the surface.
		///
		/// Any pending drawing for the surface will be flushed to its backend before updating device offset.
		/// </summary>
		/// <param name="x">X coordinate of dirty rectangle</param>
		/// <param name="y">Y coordinate of dirty rectangle</param>
		/// <param name="width">Width of dirty rectangle</param>
		/// <param name="height">Height of dirty rectangle</param>
		public void MarkDirtyRectangle(int x, int y, int width, int height) {
			cairo_surface_mark_dirty_rectangle(this, x, y, width, height);
		}

		/// <summary>
		/// Sets an offset that is added to the device coordinates determined by the CTM when drawing to surface.
		/// One use case for this function is when we want to create a surface that redirects drawing for
		/// a portion of an onscreen surface to an offscreen surface in a way that is completely invisible to the user of the cairo API.
		/// Setting a transformation via Context.Translate() isn't sufficient to do this, since functions like Context.DeviceToUser()
		/// will expose the hidden offset.
		///
		/// Note that the offset affects drawing to the surface as well as using the surface in a source pattern.
		/// </summary>
		[Browsable(false)]
		public PointD DeviceOffset {
			get {
				double x, y;
				// Both offsets are returned as out parameters in device units.
				cairo_surface_get_device_offset(this, out x, out y);
				return new PointD(x, y);
			}
			set {
				// Setting the offset changes where later drawing lands and how the surface maps
				// when used as a source pattern.
				cairo_surface_set_device_offset(this, value.X, value.Y);
			}
		}

		/// <summary>
		/// Gets or sets the horizontal and vertical resolution for image fallbacks.
		///
		/// When certain operations aren't supported natively by a backend,
		/// cairo will fallback by rendering operations to an image and then overlaying that image onto the output.
		/// For backends that are natively vector-oriented, this function can be used to set the resolution used for these image fallbacks,
		/// (larger values will result in more detailed images, but also larger file sizes).
		/// </summary>
		[Browsable(false)]
		public PointD FallbackResolution {
			get {
				double x, y;
				cairo_surface_get_fallback_resolution(this, out x, out y);
				return new PointD(x, y);
			}
			set {
				// Only affects backends that rasterize fallbacks, such as PDF or SVG; values are
				// pixels per inch on each axis.
				cairo_surface_set_fallback_resolution(this, value.X, value.Y);
			}
		}

		/// <summary>
		/// Copies the current page of this document to the output stream.
		/// </summary>
		public void CopyPage() {
			cairo_surface_copy_page(this);
		}

		/// <summary>
		/// This emits and clears the current page for backends that support multiple pages.
		/// Use <see cref="CopyPage()"/> if you don't want to clear the page.
		/// </summary>
		public void ShowPage() {
			cairo_surface_show_page(this);
		}

		/// <summary>
		/// Returns a <see cref="SurfacePattern"/> that maps the given source area of this surface onto the given destination area.
		/// </summary>
		/// <param name="srcRect">Specifies the portion of the surface to copy to the pattern.</param>
		/// <param name="destRect">Specifies where in the destination surface to draw the resulting pattern.</param>
		public SurfacePattern CreatePattern(RectD srcRect, RectD destRect) {
			// The Pattern-typed local lets Matrix be set through the base type before the result
			// is cast back.
			Pattern pattern = new SurfacePattern(this);
			// The matrix maps destination space to source space. Example: src (10,20,100x50) and
			// dest (0,0,50x25) give scale 2,2 and translate 5,10, so dest (0,0) reads src (10,20).
			// A zero dest width or height gives infinite scales.
			pattern.Matrix =
				 new Matrix()
				.Scale(srcRect.Width/destRect.Width, srcRect.Height/destRect.Height)
				.Translate(-destRect.X + srcRect.Left/(srcRect.Width/destRect.Width), -destRect.Y+srcRect.Top/(srcRect.Height/destRect.Height));
			return pattern as SurfacePattern;
		}
#region Helper methods

		public virtual void SavePng(string path, int width, int height) {
			// Copies the top-left width x height area into a temporary Argb32 image before
			// writing, so any backend can be saved as PNG; the temporary is disposed afterward.
			using (var image = new ImageSurface(this, PixelFormat.Argb32, new RectD(0, 0, width, height))) {
				image.SavePng(path);
			}
		}
#endregion
#region Pixel scaling (for retina resolution support)
		public Surface SetPixelScale(float scale) {
			// Only 1x and 2x are accepted, so the stored tag stays 0 or 1.
			if (scale!=1 && scale!=2) throw new ArgumentOutOfRangeException("scale");
			// The scale is stored as native user data under a fixed key, so it travels with the
			// native handle and is seen by every wrapper of it. 1 stores 0 and 2 stores 1.
			SetUserData(new IntPtr(0xCAFEBEF), new IntPtr((int)scale-1)); // 1x -> 0; 2x -> 1
			return this;
		}
		public float GetPixelScale() {
			// A surface that was never tagged returns a null pointer, which reads as 0 and so as
			// 1x.
			return GetUserData(new IntPtr(0xCAFEBEF)).ToInt32()+1; // 0 -> 1x; 1 -> 2x
		}
#endregion
	}
}
