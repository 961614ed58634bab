/*
 * Turns an alpha mask into a two-state image. The active surface paints a darker gray gradient
 * through the mask. The normal surface paints a translucent black copy two units down, then a
 * near-white gradient through the mask at its own position. The two are joined with
 * AlternateForFlags keyed on XThemeFlags.Active.
 */
using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
	public static class CairoTabBarButtonRenderer
	{
		public static IXImage CreateImage(ImageSurface alphaMask)
		{
			// A null mask is rejected before its size is read.
			Require.NotNull(alphaMask, "alphaMask");
			
			var size = alphaMask.GetSizeOrEmpty();

			ImageSurface imageActive =
				new ImageSurface(PixelFormat.Argb32, size.Width, size.Height).SetPixelScale(alphaMask.GetPixelScale());
			using(DrawingContext cairo = new DrawingContext(imageActive)) {
				cairo.SetSource(Brush.MakeGradient(Brush.FromGray(0.5 * 256), Brush.FromGray(108.0)), new RectD(0, 0, size.Width, size.Height));
				cairo.MaskPaint(alphaMask, 0, 0);
			}

			ImageSurface imageNormal =
				new ImageSurface(PixelFormat.Argb32, size.Width, size.Height).SetPixelScale(alphaMask.GetPixelScale());
			using(DrawingContext cairo = new DrawingContext(imageNormal)) {
				cairo.SetSource(Brush.FromGray(0, 32), new RectD(0, 0, size.Width, size.Height));
				// The offset copy is painted first so that the lighter layer drawn next covers it,
				// except for a two-unit band along the bottom.
				cairo.MaskPaint(alphaMask, 0, 2);
				cairo.SetSource(Brush.MakeGradient(Brush.FromGray(1.0 * 256), Brush.FromGray(232.0)), new RectD(0, 0, size.Width, size.Height));
				cairo.MaskPaint(alphaMask, 0, 0);
			}

			return CairoImage.FromSurface(imageActive).AlternateForFlags(XThemeFlags.Active, CairoImage.FromSurface(imageNormal));
		}
	}
}
