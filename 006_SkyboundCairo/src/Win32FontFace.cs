/*
 * Creates cairo font faces for Windows fonts from a LOGFONTW pointer, an HFONT, or both together.
 * Each factory builds an empty wrapper and attaches the handle returned by the matching cairo call
 * with AssignHandle. FontFace.FromHandle also maps native Win32 faces to this class.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.Cairo
{
    public sealed class Win32FontFace : FontFace
    {
        #region P/Invoke

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_win32_font_face_create_for_logfontw
            (
            IntPtr logfontw
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_win32_font_face_create_for_hfont
            (
            IntPtr font
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_win32_font_face_create_for_logfontw_hfont
            (
            IntPtr logfontw,
            IntPtr hfont
            );

        #endregion

        #region Construction

        /// <summary>
        /// Internal, so instances come only from these factories or from FontFace.FromHandle.
        /// </summary>
        internal Win32FontFace()
        {
        }

        public static Win32FontFace FromLogFontW(IntPtr logfontw)
        {
            Win32FontFace result = new Win32FontFace();
            result.AssignHandle(cairo_win32_font_face_create_for_logfontw(logfontw), true);
            return result;
        }

        public static Win32FontFace FromHfont(IntPtr hfont)
        {
            Win32FontFace result = new Win32FontFace();
            result.AssignHandle(cairo_win32_font_face_create_for_hfont(hfont), true);
            return result;
        }

        public static Win32FontFace FromLogFontWHFont(IntPtr logfontw, IntPtr hfont)
        {
            Win32FontFace result = new Win32FontFace();
            // Both pointers are forwarded together to a single cairo call, and neither is checked
            // for zero in managed code.
            result.AssignHandle(cairo_win32_font_face_create_for_logfontw_hfont(logfontw, hfont), true);
            return result;
        }

        #endregion
    }
}
