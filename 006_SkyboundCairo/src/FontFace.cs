/*
 * Wraps a native cairo font face and turns raw handles into managed instances. A static table
 * binds the base handle machinery to cairo's reference, destroy and user-data calls, and the
 * ObjectMethods override exposes that table. FromHandle reads the face's native type and gives
 * HandleObject.GetInstance a factory for the matching subclass. Win32, Atsui and Toy faces yield
 * Win32FontFace, QuartzFontFace and ToyFontFace, and any other type yields a plain FontFace.
 */
using System;
using System.Runtime.InteropServices;
using Skybound.Interop;

namespace Skybound.Cairo
{
    public class FontFace : CairoObject
    {
        #region Construction

        /// <summary>
        /// Shared by every instance: Win32FontFace, QuartzFontFace, ToyFontFace and
        /// FreeTypeFontFace do not override ObjectMethods, so they use these same native calls.
        /// </summary>
        static HandleObject.HandleObjectMethods _ObjectMethods = new HandleObject.HandleObjectMethods
        {
            Destroy = cairo_font_face_destroy,
            Reference = cairo_font_face_reference,
            SetUserData = cairo_font_face_set_user_data,
            GetUserData = cairo_font_face_get_user_data
        };

        /// <summary>
        /// Internal, so code outside the assembly gets instances only through FromHandle or the
        /// subclass factories.
        /// </summary>
        internal FontFace()
        {
        }

        public static FontFace FromHandle(IntPtr cairo_font_face_t)
        {
            // The type is read before any wrapper exists, so a bare HandleRef with no wrapper
            // object is built around the raw pointer here.
            switch (cairo_font_face_get_type(new HandleRef(null, cairo_font_face_t)))
            {
            case FontType.Win32:
                return HandleObject.GetInstance(cairo_font_face_t, () => { return new Win32FontFace(); }) as FontFace;
            case FontType.Atsui:
                return HandleObject.GetInstance(cairo_font_face_t, () => { return new QuartzFontFace(); }) as FontFace;
            case FontType.Toy:
                return HandleObject.GetInstance(cairo_font_face_t, () => { return new ToyFontFace(); }) as FontFace;
            // Every other native type lands here as a plain FontFace wrapper; the as cast gives
            // null rather than an exception if GetInstance returns an object of another type.
            default:
                return HandleObject.GetInstance(cairo_font_face_t, () => { return new FontFace(); }) as FontFace;
            }
        }

        #endregion

        #region P/Invoke

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_font_face_reference
            (
            IntPtr cairo_font_face_t
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_font_face_destroy
            (
            IntPtr cairo_font_face_t
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CairoStatus cairo_font_face_status
            (
            HandleRef cairo_font_face_t
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern FontType cairo_font_face_get_type
            (
            HandleRef cairo_font_face_t
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int cairo_font_face_get_reference_count
            (
            HandleRef cairo_font_face_t
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int cairo_font_face_set_user_data
            (
            HandleRef cairo_font_face_t,
            IntPtr key,
            IntPtr user_data,
            IntPtr destroy
            );

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_font_face_get_user_data
            (
            HandleRef cairo_font_face_t,
            IntPtr key
            );

        #endregion

        #region Properties

        internal override HandleObject.HandleObjectMethods ObjectMethods
        {
            get
            {
                return _ObjectMethods;
            }
        }

        public override CairoStatus Status
        {
            get
            {
                // Passing this where a HandleRef is expected relies on a conversion supplied by
                // the base type; the value is queried from cairo on each read, not cached.
                return cairo_font_face_status(this);
            }
        }

        public FontType FontType
        {
            get
            {
                return cairo_font_face_get_type(this);
            }
        }

        #endregion
    }
}
