/*
 * Paints the background of a button in an attached button bar, using fixed gray gradients that
 * depend on whether the theme is dark and whether the button is pressed.
 */
using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
    public class CairoAttachedButtonBarButtonRenderer : CairoButtonRenderer<XButton>
    {
        protected override Padding32 PushButtonPadding
        {
            get { return new Padding32(4, 4, 4, 4).ScaleCopy(); }
        }

        protected override void DrawPushButtonBackground(XDrawEventArgs e, RectD bounds, XThemeFlags flags)
        {
            Brush mainBrush;
            // Pressed buttons get a darker gradient than unpressed ones in both themes.
            if (flags.IsPressed())
                mainBrush = CairoTheme.Dark ? Brush.MakeGradient(Brush.FromGray(48), Brush.FromGray(40)) : Brush.MakeGradient(Brush.FromGray(180), Brush.FromGray(170));
            else
                mainBrush = CairoTheme.Dark ? Brush.MakeGradient(Brush.FromGray(68), Brush.FromGray(60)) : Brush.MakeGradient(Brush.FromGray(200), Brush.FromGray(190));

            // Bounds are adjusted by one unit on the top edge only before filling.
            e.Context().FillRect(mainBrush, bounds.AddLTRBCopy(0.0, 1.0, 0.0, 0.0));
        }
    }
}
