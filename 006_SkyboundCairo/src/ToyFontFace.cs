/*
 * Creates and inspects cairo's toy font faces, which are chosen by family name, slant and weight.
 * Create converts the library's FontStyle and FontWeight to cairo enums with ToCairo and attaches
 * the new native handle. The Family, Slant and Weight properties read those values back from the
 * native face and convert them the other way.
 */
using System;
using System.Runtime.InteropServices;
using Skybound.Interop;

namespace Skybound.Cairo
{
    public sealed class ToyFontFace : FontFace
    {
        #region P/Invoke

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_toy_font_face_create
            (
            [MarshalAs(UnmanagedType.LPStr)] string family,
            CairoFontSlant slant,
            CairoFontWeight weight
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string cairo_toy_font_face_get_family
            (
            HandleRef cairo_font_face_t
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CairoFontSlant cairo_toy_font_face_get_slant
            (
            HandleRef font_face
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CairoFontWeight cairo_toy_font_face_get_weight
            (
            HandleRef font_face
            );

        #endregion

        #region Construction

        internal ToyFontFace()
        {
        }

        public static ToyFontFace Create(string family, TextRendering.FontStyle slant, TextRendering.FontWeight weight)
        {
            ToyFontFace result = new ToyFontFace();
            // A null family is marshalled to cairo as a null pointer; nothing is checked on the
            // managed side first.
            result.AssignHandle(cairo_toy_font_face_create(family, slant.ToCairo(), weight.ToCairo()), true);
            return result;
        }

        #endregion

        #region Properties

        public string Family
        {
            get
            {
                // Each read calls into cairo and copies the returned native string into a new
                // managed string.
                return cairo_toy_font_face_get_family(this);
            }
        }

        public TextRendering.FontStyle Slant
        {
            get
            {
                // The conversion back uses ToFontStyle, the counterpart of the ToCairo call in
                // Create.
                return cairo_toy_font_face_get_slant(this).ToFontStyle();
            }
        }

        public TextRendering.FontWeight Weight
        {
            get
            {
                return cairo_toy_font_face_get_weight(this).ToFontWeight();
            }
        }

        #endregion
    }
}
