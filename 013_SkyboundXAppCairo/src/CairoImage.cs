using System;
using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
    /// <summary>
    /// Abstract base class for images that drawn using Cairo graphics.
    /// </summary>
    public abstract class CairoImage : IXImage
    {
        /// <summary>
        /// Gets the raw size of the image, untransformed by pixel scaling.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The value returned by <see cref="Size"/> must be calculated independently of the value used when drawing
        /// the image at a given size, because the image may applied a different pixel scaling in order to draw a
        /// larger scaled version. For this reason, <see cref="Size"/> must always return the size of the image as
        /// though it is being drawn with a pixel scale of 1.
        /// </para>
        /// <para>
        /// For example, if you have a 64x64px source image that gets scaled up to 128x128 pixels to achieve a 2X pixel
        /// scale for rendering on a hi-dpi screen, the value returned by <see cref="Size"/> must still be 64x64, even
        /// though the rendered image is 128x128. <see cref="Size"/> should return a value measured in terms
        /// independent of physical screen resolution.
        /// </para>
        /// </remarks>
        public abstract Size32 Size { get; }

        /// <summary>
        /// Abstract method that may be overridden to provide drawing logic for the image. <see cref="Draw"/> is
        /// the public interface for drawing the image, which delegates to <see cref="DrawOverride"/> and is unable
        /// to be overridden.
        /// </summary>
        /// <param name="context">Cairo drawing context.</param>
        /// <param name="bounds">Maximum bounds for drawing.</param>
        /// <param name="alpha">Alpha level as fixed-point number with 256 representing 100%.</param>
        protected abstract void DrawOverride(DrawingContext context, RectD bounds, double alpha, XThemeFlags flags);

        void IXImage.Draw(object drawingSurface, RectD bounds, double alpha, XThemeFlags flags)
        {
            // Accepts either a DrawingContext or a CairoDrawEventArgs carrying one. Any other type
            // throws, so a new kind of drawing surface must be added here.
            Require.NotNull(drawingSurface, "drawingSurface");

            if (drawingSurface is DrawingContext)
            {
                Draw(drawingSurface as DrawingContext, bounds, alpha, flags);
            }
            else if (drawingSurface is CairoDrawEventArgs)
            {
                Draw((drawingSurface as CairoDrawEventArgs).Context, bounds, alpha, flags);
            }
            else
            {
                throw new ArgumentException("Unsupported type for drawingSurface: " + drawingSurface.GetType().Name);
            }
        }

        /// <summary>
        /// Draws the image within the supplied rectangle, with optional thematic flags.
        /// </summary>
        /// <param name="context">Cairo drawing context.</param>
        /// <param name="bounds">Maximum bounds for drawing.</param>
        /// <param name="alpha">OPTIONAL. Alpha level as fixed-point number with 256 representing
        /// 100%. Default is 256.</param>
        /// <param name="flags">OPTIONAL. Thematic flags indicating the state of the view using the image.
        /// Default is XThemeFlags.None (0).</param>
        public void Draw(DrawingContext context, RectD bounds, double alpha = 256.0, XThemeFlags flags = XThemeFlags.None)
        {
            Require.NotNull(context, "context");

            // Below 1 out of 256 the result is treated as invisible and nothing is drawn. Values
            // above 256 are clamped, so DrawOverride always receives alpha in the range 1 to 256.
            if (alpha < 1.0)
            {
                // Invisible anyway
                return;
            }

            if (alpha >= 256.0)
            {
                alpha = 256.0;
            }

            DrawOverride(context, bounds, alpha, flags);
        }

        /// <summary>
        /// Constructs an instance of <see cref="CairoImage"/> using the specified image surface.
        /// </summary>
        /// <param name="surface">Image surface to use to draw the image.</param>
        /// <returns>An instance of <see cref="CairoImage"/> which will render itself using the given image surface,
        /// or <c>null</c> if <paramref name="surface"/> is <c>null</c>.</returns>
        public static CairoImage FromSurface(ImageSurface surface)
        {
            if (surface != null)
            {
                // Divides the pixel size by the surface's pixel scale, truncating the result to integers, to
                // get the scale-1 Size. For example, a 128x128 surface with scale 2 reports 64x64.
                float pixelScale = surface.GetPixelScale();
                Size32 pixelSize = surface.GetSizeOrEmpty();
                return new CairoSurfaceImage(surface, new Size32((int)(pixelSize.Width / pixelScale), (int)(pixelSize.Height / pixelScale)));
            }

            return null;
        }

        /// <summary>
        /// Casts an image surface to a <see cref="CairoImage"/>. The surface will be used as a source image when
        /// drawing.
        /// </summary>
        /// <param name="surface">Image surface.</param>
        /// <returns>A <see cref="CairoImage"/> which will render itself using the given image surface.</returns>
        public static explicit operator CairoImage(ImageSurface surface)
        {
            return FromSurface(surface);
        }

        /// <summary>
        /// Constructs an instance of <see cref="CairoImage"/> using the specified surface and size.
        /// </summary>
        /// <param name="surface">Cairo surface to use to draw the image.</param>
        /// <param name="imageSize">Size of the image before pixel scaling.</param>
        /// <returns>An instance of <see cref="CairoImage"/> which will render itself using the given surface, or
        /// <c>null</c> if <paramref name="surface"/> is <c>null</c>.</returns>
        public static CairoImage FromSurface(Surface surface, Size32 imageSize)
        {
            if (surface != null)
            {
                return new CairoSurfaceImage(surface, imageSize);
            }

            return null;
        }

        /// <summary>
        /// Constructs an instance of <see cref="CairoImage"/> using an array of images at different scaled
        /// resolutions.
        /// </summary>
        /// <param name="scaledSurfaces">Scaled image surfaces. Must not be <c>null</c> or empty.</param>
        /// <returns>An instance of <see cref="CairoImage"/> which will render itself using the array of image
        /// surfaces.</returns>
        public static CairoImage FromScaledSurfaces(params ImageSurface[] scaledSurfaces)
        {
            Require.NotNull(scaledSurfaces, "scaledSurfaces");

            if (scaledSurfaces.Length == 0)
            {
                throw new ArgumentOutOfRangeException("scaledSurfces");
            }

            return new CairoScaledImages(scaledSurfaces);
        }

        /// <summary>
        /// A single surface stretched to whatever bounds it is drawn in. Size is whatever the
        /// caller supplied, not measured from the surface.
        /// </summary>
        private class CairoSurfaceImage : CairoImage
        {
            private readonly Surface _Surface;
            private readonly Size32 _Size;

            public CairoSurfaceImage(Surface surface, Size32 size)
            {
                _Surface = surface;
                _Size = size;
            }

            public override Size32 Size { get { return _Size; } }

            protected override void DrawOverride(DrawingContext context, RectD bounds, double alpha, XThemeFlags flags)
            {
                // The 0 to 256 alpha is converted here to the 0 to 1 opacity that Cairo painting
                // takes.
                context.PaintSurfaceScaled(_Surface, bounds, alpha / 256.0);
            }
        }

        /// <summary>
        /// Holds the same image at several resolutions and picks one per draw. The first surface
        /// defines Size, so it must carry a correct pixel scale.
        /// </summary>
        private class CairoScaledImages : CairoImage
        {
            private readonly ImageSurface[] _ScaledSurfaces;

            public CairoScaledImages(ImageSurface[] scaledSurfaces)
            {
                _ScaledSurfaces = scaledSurfaces;
            }

            public override Size32 Size
            {
                get
                {
                    float pixelScaleM = _ScaledSurfaces[0].GetPixelScale();
                    Size32 lSize = _ScaledSurfaces[0].GetSizeOrEmpty();
                    return new Size32((int)(lSize.Width / pixelScaleM), (int)(lSize.Height / pixelScaleM));
                }
            }

            /// <summary>
            /// Chooses the narrowest surface whose width is at least the target device-pixel width,
            /// and scales it down to fit. For example, with 1.5x density and 40-unit bounds, the
            /// target is 60 device pixels, so among widths 32, 64 and 128 the 64-pixel surface is
            /// chosen. If no other surface is wide enough, the first surface is kept whatever its
            /// width.
            /// </summary>
            protected override void DrawOverride(DrawingContext context, RectD bounds, double alpha, XThemeFlags flags)
            {
                float pixelScale = context.Target.GetPixelScale();
                double width = bounds.Width * pixelScale;
                int i = 0;
                double error = _ScaledSurfaces[i].Width >= width ? _ScaledSurfaces[i].Width - width : double.MaxValue;
                for (int i1 = 1; i1 < _ScaledSurfaces.Length; i1++)
                {
                    if (_ScaledSurfaces[i1].Width >= width && _ScaledSurfaces[i1].Width - width < error)
                    {
                        error = _ScaledSurfaces[i1].Width - width;
                        i = i1;

                        // The search stops early only on an exact width match whose pixel scale
                        // also equals the target's. Otherwise it keeps looking for a closer
                        // candidate.
                        if (error == 0 && _ScaledSurfaces[i1].GetPixelScale() == pixelScale)
                        {
                            break;
                        }
                    }
                }

                context.PaintSurfaceScaled(_ScaledSurfaces[i], bounds, alpha / 256.0);
            }
        }
    }
    
    public static class CairoImageExtensions
    {
        /// <summary>
        /// A scale equal to the primary screen's DPI multiple is stored as 1. Any other scale is
        /// stored as given.
        /// </summary>
        public static Surface SetPixelScaleForDpi(this Surface surface, float pixelScale)
        {
            return surface.SetPixelScale(pixelScale == XScreen.Primary.DpiMultiple ? 1.0f : pixelScale);
        }

        public static Skybound.Cairo.ImageSurface SetPixelScaleForDpi(this Skybound.Cairo.ImageSurface surface, float pixelScale)
        {
            return surface.SetPixelScale(pixelScale == XScreen.Primary.DpiMultiple ? 1.0f : pixelScale);
        }
    }
}
