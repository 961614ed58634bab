/*
 * Wraps a native cairo scaled font, a font face fixed to a font matrix, a transformation matrix
 * and font options. It measures the font, text and glyphs and turns text into glyphs. Fonts come
 * either from the Create overloads, which build a new native font and own its handle, or from
 * FromHandle, which wraps an existing handle in a subclass chosen by the native font type. The
 * static table of native functions lets the CairoObject base reference, destroy and attach user
 * data without knowing the concrete type. The subclasses add nothing except FreeTypeScaledFont,
 * which can lock and unlock the underlying FreeType face.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.Cairo
{
    public class ScaledFont
        : CairoObject
    {
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_scaled_font_create(HandleRef cairo_font_face_t, Matrix font_matrix, Matrix ctm, HandleRef cairo_font_options_t);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_scaled_font_reference(IntPtr cairo_scaled_font_t);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_scaled_font_destroy(IntPtr cairo_scaled_font_t);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CairoStatus cairo_scaled_font_status(HandleRef cairo_scaled_font_t);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_scaled_font_extents(HandleRef cairo_scaled_font_t, out FontExtents extents);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_scaled_font_text_extents(HandleRef cairo_scaled_font_t, byte[] utf8string, out TextExtents extents);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_scaled_font_glyph_extents(HandleRef cairo_scaled_font_t, Glyph[] glyphs, int num_glyphs, out TextExtents extents);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CairoStatus cairo_scaled_font_text_to_glyphs(HandleRef cairo_scaled_font_t, double x, double y, byte[] utf8, int utf8_len, out IntPtr glyphs, ref int num_glyphs, IntPtr clusters, IntPtr num_clusters, IntPtr cluster_flags);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_scaled_font_get_font_face(HandleRef cairo_scaled_font_t);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_scaled_font_get_font_options(HandleRef cairo_scaled_font_t, FontOptions options);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_scaled_font_get_font_matrix(HandleRef cairo_scaled_font_t, Matrix font_matrix);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_scaled_font_get_ctm(HandleRef cairo_scaled_font_t, Matrix ctm);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_scaled_font_get_scale_matrix(HandleRef cairo_scaled_font_t, Matrix scale_matrix);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern FontType cairo_scaled_font_get_type(HandleRef cairo_scaled_font_t);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int cairo_scaled_font_get_reference_count(HandleRef cairo_scaled_font_t);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int cairo_scaled_font_set_user_data(HandleRef cairo_scaled_font_t, IntPtr key, IntPtr user_data, IntPtr destroy);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_scaled_font_get_user_data(HandleRef cairo_scaled_font_t, IntPtr key);

        /// <summary>
        /// One shared table for all instances; the base class reads it through ObjectMethods to
        /// call the matching cairo reference, destroy and user-data functions.
        /// </summary>
        private static readonly HandleObjectMethods _ObjectMethods = new HandleObjectMethods
        {
            Destroy = cairo_scaled_font_destroy,
            Reference = cairo_scaled_font_reference,
            SetUserData = cairo_scaled_font_set_user_data,
            GetUserData = cairo_scaled_font_get_user_data
        };

        /// <summary>
        /// Creates no native font; Create and FromHandle use it before a handle is assigned.
        /// </summary>
        internal ScaledFont()
        {
        }
        public static ScaledFont
            Create(FontFace fontFace, double emSize)
        {
            // The options object is disposed as soon as the nested Create returns, so it only
            // lives for the native creation call.
            using (FontOptions fontOptions = new FontOptions())
            {
                return Create(fontFace, emSize, fontOptions);
            }
        }
        public static ScaledFont
            Create(FontFace fontFace, double emSize, FontOptions options)
        {
            // The em size becomes a uniform scale on both axes, e.g. 12 gives a font matrix scaled
            // by 12 horizontally and vertically. A fresh Matrix is passed as the transformation
            // matrix.
            return Create(fontFace, new Matrix().Scale(emSize, emSize), new Matrix(), options);
        }
        public static ScaledFont
            Create(FontFace fontFace, Matrix fontMatrix, Matrix ctm, FontOptions options)
        {
            ScaledFont font = new ScaledFont();
            // The handle is owned by the new wrapper, so the caller does not release it
            // separately.
            font.AssignHandle(cairo_scaled_font_create(fontFace, fontMatrix, ctm, options),
                ownsHandle: true);
            return font;
        }

        public static ScaledFont FromHandle(IntPtr cairo_scaled_font_t)
        {
            // A HandleRef with no owner object is built here because no wrapper for this pointer
            // exists yet.
            switch (cairo_scaled_font_get_type(new HandleRef(null, cairo_scaled_font_t)))
            {
                case FontType.Win32:
                    return GetInstance(cairo_scaled_font_t, delegate { return new Win32ScaledFont(); }) as ScaledFont;
                case FontType.Atsui:
                    // The Atsui type maps to the Quartz wrapper.
                    return GetInstance(cairo_scaled_font_t, delegate { return new QuartzScaledFont(); }) as ScaledFont;
                case FontType.FreeType:
                    return GetInstance(cairo_scaled_font_t, delegate { return new FreeTypeScaledFont(); }) as ScaledFont;
                // Any other type, including ones added to cairo later, gets the plain ScaledFont
                // wrapper.
                default:
                    // GetInstance receives a factory delegate, so the concrete subclass is only
                    // constructed when a new wrapper is needed; the result is cast back with as.
                    return GetInstance(cairo_scaled_font_t, delegate { return new ScaledFont(); }) as ScaledFont;
            }
        }

        internal override HandleObjectMethods ObjectMethods
        {
            get
            {
                return _ObjectMethods;
            }
        }

        public override CairoStatus Status
        {
            get { return cairo_scaled_font_status(this); }
        }

        public FontType FontType
        {
            get
            {
                return cairo_scaled_font_get_type(this);
            }
        }

        /// <summary>
        /// The extents come from cairo's out parameter.
        /// </summary>
        public FontExtents GetFontExtents()
        {
            FontExtents extents;
            cairo_scaled_font_extents(this, out extents);
            return extents;
        }

        public TextExtents GetTextExtents(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            TextExtents extents;
            // The string is converted to a UTF-8 byte array before the native call.
            cairo_scaled_font_text_extents(this, StringToUTF8(text), out extents);
            return extents;
        }
        /// <summary>
        /// Get the extents of the specified glyphs
        /// </summary>
        public TextExtents GetGlyphExtents(Glyph[] glyphs)
        {
            if (glyphs == null)
            {
                throw new ArgumentNullException("glyphs");
            }
            TextExtents extents;
            // The array length is passed as the glyph count, so every element is measured.
            cairo_scaled_font_glyph_extents(this, glyphs, glyphs.Length, out extents);
            return extents;
        }
        public void TextToGlyphs(double x, double y, string text, out GlyphArray glyphs)
        {
            // Null and empty text both give GlyphArray.Empty without calling into cairo.
            if (string.IsNullOrEmpty(text))
            {
                glyphs = GlyphArray.Empty;
                return;
            }
            byte[] utf8text = StringToUTF8(text);
            // The count starts at zero, so cairo reports back how many glyphs it produced.
            int num_glyphs = 0;
            IntPtr glyphPtr;
            // The length passed is one less than the byte array, so the array's last byte is not
            // counted as text. The three zero pointers ask for glyphs only, with no cluster
            // mapping. The returned status is not examined.
            cairo_scaled_font_text_to_glyphs(this, x, y, utf8text, utf8text.Length - 1, out glyphPtr, ref num_glyphs, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // The native glyph pointer and count are handed directly to the GlyphArray.
            glyphs = new GlyphArray(glyphPtr, num_glyphs);
        }
        public FontFace FontFace
        {
            get
            {
                // Goes through FontFace.FromHandle, so the face is wrapped in the subclass that
                // fits its type rather than always the base type.
                return Cairo.FontFace.FromHandle(cairo_scaled_font_get_font_face(this));
            }
        }
        public FontOptions FontOptions
        {
            get
            {
                // Each read builds a new FontOptions for cairo to fill, so every call returns a
                // separate object that the caller must dispose.
                FontOptions options = new FontOptions();
                cairo_scaled_font_get_font_options(this, options);
                return options;
            }
        }
        public Matrix FontMatrix
        {
            get
            {
                // Each read allocates a fresh Matrix for the native getter to fill.
                Matrix mat = new Matrix();
                cairo_scaled_font_get_font_matrix(this, mat);
                return mat;
            }
        }
        public Matrix CurrentTransformationMatrix
        {
            get
            {
                Matrix mat = new Matrix();
                cairo_scaled_font_get_ctm(this, mat);
                return mat;
            }
        }
        public Matrix ScaleMatrix
        {
            get
            {
                Matrix mat = new Matrix();
                // The scale matrix combines the font matrix and the transformation matrix.
                cairo_scaled_font_get_scale_matrix(this, mat);
                return mat;
            }
        }
    }
    public sealed class Win32ScaledFont
        : ScaledFont
    {
        internal Win32ScaledFont()
        {
        }
    }
    public sealed class QuartzScaledFont
        : ScaledFont
    {
        internal QuartzScaledFont()
        {
        }
    }
    public sealed class FreeTypeScaledFont
        : ScaledFont
    {
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_ft_scaled_font_lock_face(HandleRef scaled_font);
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_ft_scaled_font_unlock_face(HandleRef scaled_font);

        internal FreeTypeScaledFont()
        {
        }
        /// <summary>
        /// Returns the raw FreeType face pointer. Following cairo's rules, each call should be
        /// matched by UnlockFTFace once the caller has finished using the face.
        /// </summary>
        public IntPtr LockFTFace()
        {
            return cairo_ft_scaled_font_lock_face(this);
        }
        /// <summary>
        /// Releases the lock taken by LockFTFace.
        /// </summary>
        public void UnlockFTFace()
        {
            cairo_ft_scaled_font_unlock_face(this);
        }
    }
}
