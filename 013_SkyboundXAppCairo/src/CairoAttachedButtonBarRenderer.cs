/*
 * Draws an attached button bar as a bordered box and makes the layout reserve room for that
 * border. `BorderWidth` is an override if one has been set; otherwise it follows
 * `Source.Position`. Both `DrawBackground` and `LayoutPaddingAdvice` read it, so drawing and
 * layout stay in step.
 */
using System;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.XApp.Cairo;

namespace Skybound.XApp.Cairo
{
    public class CairoAttachedButtonBarRenderer : XViewRenderer<XView>
    {
        private Padding32? _BorderWidth;

        //references Skybound.Cairo
        [EventHandler]
        protected virtual void DrawBackground(object sender, XDrawEventArgs e)
        {
            Brush lightMain = CairoTheme.Dark ? Brush.MakeGradient(Brush.FromGray(68), Brush.FromGray(60)) : Brush.MakeGradient(Brush.FromGray(200), Brush.FromGray(190));
            Brush lightBorder = CairoTheme.Dark ? Brush.FromGray(40) : Brush.FromGray(166);
            RectD bounds = e.Bounds;
            // The inner rectangle is the bounds shrunk by the border, so the ring between the two
            // is the border.
            RectD innerBounds = bounds.DeflateCopy(BorderWidth);
            // With even-odd filling, adding the outer and inner rectangles fills only the ring
            // between them.
            e.Context().FillRule = FillRule.EvenOdd;

            e.Context().AddRect(bounds);
            e.Context().AddRect(innerBounds);
            e.Context().Fill(lightBorder);

            e.Context().AddRect(innerBounds);
            e.Context().Fill(lightMain);

            // Draws a one-unit, semi-transparent white line along the top of the inner area,
            // fainter in the dark theme.
            e.Context().FillRect(Brush.FromGray(256, CairoTheme.Dark ? 20 : 48), innerBounds.SetHeightCopy(1));
        }

        [EventHandler]
        private Padding32 LayoutPaddingAdvice(XView source, Func<XView, Padding32> proceed)
        {
            // Takes the larger of the border and the padding from the rest of the chain, so the
            // border always fits inside the padding.
            return Skybound.Padding32.Max(BorderWidth, proceed(source));
        }

        /// <summary>
        /// An explicit value wins. Otherwise each of the four positions gets its own edge pattern,
        /// and the fallback is 1 when `Source` is null or has another position.
        /// </summary>
        public Padding32 BorderWidth
        {
            get
            {
                if (_BorderWidth.HasValue)
                    return _BorderWidth.Value;
                if (Source != null)
                {
                    if (Source.Position == StackPosition.Left)
                        return new Padding32(1, 1, 0, 0);
                    if (Source.Position == StackPosition.Top)
                        return new Padding32(1, 1, 1, 0);
                    if (Source.Position == StackPosition.Right)
                        return new Padding32(0, 1, 1, 1);
                    if (Source.Position == StackPosition.Bottom)
                        return new Padding32(1, 0, 1, 1);
                }
                return 1;
            }
            set { _BorderWidth = value; }
        }

        /// <summary>
        /// Clearing the override makes `BorderWidth` go back to following the position.
        /// </summary>
        public void ResetBorderWidth()
        {
            _BorderWidth = null;
        }
    }
}
