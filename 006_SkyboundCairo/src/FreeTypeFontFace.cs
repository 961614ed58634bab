/*
 * Creates cairo font faces from FreeType data, either from an FT_Face pointer or from a fontconfig
 * pattern. Each factory builds an empty wrapper, asks cairo for a new face, and attaches the
 * returned handle with AssignHandle.
 */
using System;
using System.Runtime.InteropServices;
using Skybound.Interop;

namespace Skybound.Cairo
{
    public sealed class FreeTypeFontFace : FontFace
    {
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_ft_font_face_create_for_ft_face
            (
            IntPtr FT_Face,
            int load_flags
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_ft_font_face_create_for_pattern
            (
            IntPtr FcPattern
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_ft_font_options_substitute
            (
            IntPtr options,
            IntPtr FcPattern
            );

        #region Construction

        /// <summary>
        /// Internal, so instances come from the factory methods or from FontFace.FromHandle.
        /// </summary>
        internal FreeTypeFontFace()
        {
        }

        public static FreeTypeFontFace FromFTFace(IntPtr FT_Face)
        {
            FreeTypeFontFace result = new FreeTypeFontFace();
            // Passes 0 as load_flags; the FT_Face pointer goes to cairo unchanged and is not
            // checked in managed code.
            result.AssignHandle(cairo_ft_font_face_create_for_ft_face(FT_Face, 0), true);
            return result;
        }

        public static FreeTypeFontFace FromPattern(IntPtr FcPattern)
        {
            FreeTypeFontFace result = new FreeTypeFontFace();
            result.AssignHandle(cairo_ft_font_face_create_for_pattern(FcPattern), true);
            return result;
        }

        #endregion
    }
}
