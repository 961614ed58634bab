/*
 * Renders a radio-style action button. The background is painted only in hot or checked states,
 * the compressed size is fixed, and a state-dependent image is built from one alpha mask.
 * CreateImage tints that mask into separate surfaces through CreateImageSurfaceFromMask and chains
 * them onto a base image as alternates keyed by theme flags.
 */
using Skybound.Cairo;
using Skybound.Responsive.Layout;
using System;

namespace Skybound.XApp.Cairo
{
  public class CairoRadioActionButtonRenderer : CairoButtonRenderer<XButton>
  {
    protected override void DrawBackground(object sender, XDrawEventArgs e)
    {
      var flags = ThemeFlags;
      // When the button is neither hot nor checked, nothing is painted here.
      if (flags.IsHot() || flags.IsChecked())
      {
        var innerBrush = CairoTheme.Dark
          ? Brush.MakeGradient(Brush.FromGray(256, 34), Brush.FromGray(256, 52))
          : Brush.MakeGradient(Brush.FromGray(256, 128), Brush.FromGray(256, 140));
        // Pressed raises the gradient's alpha by a factor of 1.2, and hot-but-unchecked lowers it
        // to 0.8. Checked and not pressed keeps the base gradient.
        if (flags.IsPressed())
          innerBrush = innerBrush.AdjustAlpha(x => x * 1.2);
        else if (!flags.IsChecked())
          innerBrush = innerBrush.AdjustAlpha(x => x * 0.8);
        e.Context().FillRoundRect((IDrawingSource)innerBrush, e.Bounds, 1);
      }
    }

    protected override Size32 GetCompressedSizeAdvice(XView view, ILayoutSizeInput sizeInput, Func<XView, ILayoutSizeInput, Size32> proceed)
    {
      // The compressed size ignores content and proceed. It is always 24×18 scaled by ScaleCopy.
      return new Size32(24, 18).ScaleCopy();
    }

    protected override void DrawImage(XDrawEventArgs e, RectD bounds, XThemeFlags flags)
    {
      base.DrawImage(e, bounds, flags);
    }

    public static IXImage CreateImage(ImageSurface alphaMask)
    {
      Require.NotNull(alphaMask, "alphaMask");

      var borderImage = CreateImageSurfaceFromMask(alphaMask, Brush.FromGray(96));
      var fillImage = CreateImageSurfaceFromMask(alphaMask, Brush.FromGray(160));
      var innerImage = CreateImageSurfaceFromMask(alphaMask, Brush.FromGray(220));
      var shadowImage = CreateImageSurfaceFromMask(alphaMask, Brush.FromGray(96));

      // The border-tinted surface is the base image. Pressed, Hot and the combination Pressed|Hot
      // each get their own alternate surface.
      IXImage result = (IXImage)CairoImage.FromSurface(borderImage);
      result =
        result
        .AlternateForFlags(XThemeFlags.Pressed, CairoImage.FromSurface(innerImage))
        .AlternateForFlags(XThemeFlags.Hot, CairoImage.FromSurface(fillImage))
        .AlternateForFlags(XThemeFlags.Pressed | XThemeFlags.Hot, CairoImage.FromSurface(shadowImage));
      return result;
    }

    private static ImageSurface CreateImageSurfaceFromMask(ImageSurface alphaMask, Brush fill)
    {
      Require.NotNull(alphaMask, "alphaMask");

      // The new surface copies the mask's size and pixel scale, so the tinted image lines up with
      // the mask at the same resolution.
      var size = alphaMask.GetSizeOrEmpty();
      var result = new ImageSurface(PixelFormat.Argb32, size.Width, size.Height).SetPixelScale(alphaMask.GetPixelScale());
      using (var context = new DrawingContext(result))
      {
        context.SetSource(fill, new RectD(0, 0, size.Width, size.Height));
        // Painting the fill through the mask gives only the mask's alpha shape the fill colour.
        // The using block disposes the context before the surface is returned.
        context.MaskPaint(alphaMask, 0, 0);
      }
      return result;
    }
  }
}
