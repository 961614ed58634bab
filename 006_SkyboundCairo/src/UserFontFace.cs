/*
 * Wraps a Cairo user font face, whose glyphs come from managed code. The constructor creates the
 * native face and registers four managed callbacks. Cairo later calls these to initialize a scaled
 * font, render a glyph, map text to glyphs and clusters, or map one character to a glyph index.
 * Each callback wraps the raw native handles in managed objects and forwards to a method that a
 * derived class overrides. The overridable defaults return UserFontError. Only glyph rendering
 * must be supplied.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Skybound.Cairo
{
	/// <summary>
	/// Represents an abstract implementation of a user font face for Cairo.
	/// </summary>
	public abstract class UserFontFace : FontFace
	{
		#region Interop
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		static extern IntPtr cairo_user_font_face_create();
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_user_font_face_set_init_func(HandleRef cairo_font_face_t, cairo_user_scaled_font_init_func_t init_func);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_user_font_face_set_render_glyph_func(HandleRef cairo_font_face_t,
			cairo_user_scaled_font_render_glyph_func_t init_func);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_user_font_face_set_text_to_glyphs_func(HandleRef cairo_font_face_t,
			cairo_user_scaled_font_text_to_glyphs_func_t init_func);
		
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_user_font_face_set_unicode_to_glyph_func(HandleRef cairo_font_face_t,
			cairo_user_scaled_font_unicode_to_glyph_func_t init_func);

		#endregion
		
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate CairoStatus cairo_user_scaled_font_init_func_t(IntPtr scaled_font, IntPtr cairo_t, ref FontExtents extents);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate CairoStatus cairo_user_scaled_font_render_glyph_func_t(IntPtr scaled_font, char glyph,
			IntPtr cairo_t, ref TextExtents extents);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate CairoStatus cairo_user_scaled_font_text_to_glyphs_func_t(IntPtr scaled_font, IntPtr utf8, int utf8_len,
			ref IntPtr glyphs, ref int num_glyphs, ref IntPtr clusters, ref int num_clusters, ref TextClusterFlags flags);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate CairoStatus cairo_user_scaled_font_unicode_to_glyph_func_t(IntPtr scaled_font, char unicode, out int glyph_index);

		/// <summary>
		/// These fields hold the delegates passed to native code. They keep the delegates reachable
		/// for as long as this object lives, so the garbage collector cannot reclaim a function
		/// pointer Cairo still holds.
		/// </summary>
		cairo_user_scaled_font_init_func_t InitFunc;
		cairo_user_scaled_font_render_glyph_func_t RenderGlyphFunc;
		cairo_user_scaled_font_text_to_glyphs_func_t TextToGlyphsFunc;
		cairo_user_scaled_font_unicode_to_glyph_func_t UnicodeToGlyphFunc;

		/// <summary>
		/// When implemented in a derived class, renders the glyph.
		/// </summary>
		/// <param name="glyph">The glyph to render.</param>
		/// <param name="extents">Receives the extents of the rendered glyph.</param>
		protected abstract CairoStatus RenderGlyph(ScaledFont font, char glyph, DrawingContext context, ref TextExtents extents);
		
		#region Constructors
		
		/// <summary>
		/// Initializes a new instance of <see cref="UserFontFace"/>.
		/// </summary>
		protected UserFontFace()
		{
			// The handle is assigned first because each setter below passes this instance as the
			// native font face. The delegates are stored in fields before they are handed to
			// Cairo.
			AssignHandle(cairo_user_font_face_create(), true);
			InitFunc = InitCallback;
			RenderGlyphFunc = RenderGlyphCallback;
			TextToGlyphsFunc = TextToGlyphsCallback;
			UnicodeToGlyphFunc = UnicodeToGlyphCallback;
			cairo_user_font_face_set_init_func(this, InitFunc);
			cairo_user_font_face_set_render_glyph_func(this, RenderGlyphFunc);
			cairo_user_font_face_set_text_to_glyphs_func(this, TextToGlyphsFunc);
			cairo_user_font_face_set_unicode_to_glyph_func(this, UnicodeToGlyphFunc);
		}
		
		/// <summary>
		/// The scaled_font pointer is not forwarded. Only the drawing context and the extents reach
		/// Init.
		/// </summary>
		CairoStatus InitCallback(IntPtr scaled_font, IntPtr cairo_t, ref FontExtents extents)
		{
			return Init(DrawingContext.FromHandle(cairo_t), ref extents);
		}
		
		/// <summary>
		/// When implemented in a derived class, initializes the scaled font.
		/// </summary>
		/// <param name="extents">Receives the extents of the font.</param>
		protected virtual CairoStatus Init(DrawingContext context, ref FontExtents extents)
		{
			// Returning UserFontError by default makes scaled-font initialization fail unless a
			// derived class overrides Init.
			return CairoStatus.UserFontError;
		}
		
		/// <summary>
		/// The native font and context handles are wrapped before the abstract RenderGlyph runs.
		/// The extents are written back to Cairo by reference.
		/// </summary>
		CairoStatus RenderGlyphCallback(IntPtr scaled_font, char glyph, IntPtr cairo_t, ref TextExtents extents)
		{
			return RenderGlyph(ScaledFont.FromHandle(scaled_font), glyph, DrawingContext.FromHandle(cairo_t), ref extents);
		}
		
		CairoStatus TextToGlyphsCallback(IntPtr scaled_font, IntPtr utf8,
			int utf8_len, ref IntPtr glyphs, ref int num_glyphs, ref IntPtr clusters, ref int num_clusters,
			ref TextClusterFlags flags)
		{
			// Exactly utf8_len bytes are copied and decoded as UTF-8, so the decoded text never
			// reads past the length Cairo gave.
			byte[] utf8Buffer = new byte[utf8_len];
			Marshal.Copy(utf8, utf8Buffer, 0, utf8_len);
			
			Glyph[] outGlyphs;
			TextCluster[] outClusters;
			
			var status = TextToGlyphs(ScaledFont.FromHandle(scaled_font), Encoding.UTF8.GetString(utf8Buffer), out outGlyphs, out outClusters, ref flags);
			// On UserFontError the glyph, cluster and count parameters go back to Cairo unchanged.
			// Any other status, success included, writes the results out.
			if(status != CairoStatus.UserFontError)
			{
				// A null glyph array reports zero glyphs. If the array holds more glyphs than the
				// capacity Cairo passed in, a new native buffer is allocated and replaces the
				// pointer. For example, with capacity 4 and 6 glyphs produced, 6 are allocated,
				// copied and reported. With 3 produced, they go into Cairo's buffer and the count
				// becomes 3.
				if(outGlyphs == null)
					num_glyphs = 0;
				else if(num_glyphs < outGlyphs.Length)
				{
					num_glyphs = outGlyphs.Length;
					glyphs = Glyph.Allocate(num_glyphs);
					GlyphArray.Copy(outGlyphs, 0, glyphs, 0, outGlyphs.Length);
				}
				else
				{
					num_glyphs = outGlyphs.Length;
					GlyphArray.Copy(outGlyphs, 0, glyphs, 0, outGlyphs.Length);
				}
				
				// Clusters follow the same rule as glyphs: zero when null, a new native buffer
				// when the count exceeds the capacity, otherwise a copy into Cairo's buffer.
				if(outClusters == null)
					num_clusters = 0;
				else if(num_clusters < outClusters.Length)
				{
					num_clusters = outClusters.Length;
					clusters = TextCluster.Allocate(num_clusters);
					TextClusterArray.Copy(outClusters, 0, clusters, 0, outClusters.Length);
				}
				else
				{
					num_clusters = outClusters.Length;
					TextClusterArray.Copy(outClusters, 0, clusters, 0, outClusters.Length);
				}
			}
			
			return status;
		}
		
		/// <summary>
		/// When implemented in a derived class, converts text to glyphs and clusters.
		/// </summary>
		/// <param name="text">The text to convert.</param>
		/// <param name="glyphs">Receives the glyphs.</param>
		/// <param name="clusters">Receives the text clusters.</param>
		protected virtual CairoStatus TextToGlyphs(ScaledFont font, string text, out Glyph[] glyphs, out TextCluster[] clusters, ref TextClusterFlags flags)
		{
			// With null outputs and UserFontError, the callback leaves every native output
			// unchanged.
			glyphs = null;
			clusters = null;
			return CairoStatus.UserFontError;
		}

		CairoStatus UnicodeToGlyphCallback(IntPtr scaled_font, char unicode, out int glyph_index)
		{
			return UnicodeToGlyph(ScaledFont.FromHandle(scaled_font), unicode, out glyph_index);
		}
		
		/// <summary>
		/// When implemented in a derived class, maps a Unicode character to a glyph index.
		/// </summary>
		/// <param name="unicode">The character to map.</param>
		/// <param name="glyph_index">Receives the glyph index.</param>
		protected virtual CairoStatus UnicodeToGlyph(ScaledFont font, char unicode, out int glyph_index)
		{
			// The default sets the index to 0 and reports UserFontError.
			glyph_index = 0;
			return CairoStatus.UserFontError;
		}
		
		#endregion
	}
}
