/*
 * Creates cairo font faces for Quartz from a CGFontRef or an ATSU font id. Each factory builds an
 * empty wrapper and attaches the handle cairo returns through AssignHandle; FontFace.FromHandle
 * also maps native Atsui faces to this class.
 */
using System;
using System.Runtime.InteropServices;
using Skybound.Interop;

namespace Skybound.Cairo
{
    public sealed class QuartzFontFace : FontFace
    {
        #region P/Invoke

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_quartz_font_face_create_for_cgfont
            (
            IntPtr cgFontRef
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_quartz_font_face_create_for_atsu_font_id
            (
            IntPtr ATSUFontID
            );

        #endregion

        #region Construction

        internal QuartzFontFace()
        {
        }

        public static QuartzFontFace FromCGFont(IntPtr cgFontRef)
        {
            QuartzFontFace result = new QuartzFontFace();
            result.AssignHandle(cairo_quartz_font_face_create_for_cgfont(cgFontRef), true);
            return result;
        }

        /// <summary>
        /// The ATSU font id is passed on as a pointer-sized value, exactly as received.
        /// </summary>
        public static QuartzFontFace FromATSUFontID(IntPtr ATSUFontID)
        {
            QuartzFontFace result = new QuartzFontFace();
            result.AssignHandle(cairo_quartz_font_face_create_for_atsu_font_id(ATSUFontID), true);
            return result;
        }

        #endregion
    }
}
