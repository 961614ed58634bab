/*
 * Draws a view's background as a rounded rectangle with an optional border ring around it. The
 * border widths come from BorderWidth, with each side zeroed when the view's BorderSides does not
 * include it. LayoutPaddingAdvice adds those same widths to layout padding so the content sits
 * inside the border. DrawBackground fills the outer shape with BackBrush, then paints the ring
 * between the inner and outer shapes with BorderBrush. Property changes and bound changes request
 * a repaint.
 */
using System;
using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
    public class CairoBackgroundViewRenderer<TBackgroundView> : XViewRenderer<TBackgroundView> where TBackgroundView : XBackgroundView
    {
        public Padding32 BorderWidth
        {
            get
            {
                return _BorderWidth;
            }

            set
            {
                if (_BorderWidth != value)
                {
                    _BorderWidth = value;
                    if (Source != null)
                    {
                        Source.RequestRepaint();
                    }
                }
            }
        }

        private Padding32 _BorderWidth = (Padding32)1;

        public RectRadiusD BorderRadius
        {
            get
            {
                return _BorderRadius;
            }

            set
            {
                if (_BorderRadius != value)
                {
                    _BorderRadius = value;
                    if (Source != null)
                    {
                        Source.RequestRepaint();
                    }
                }
            }
        }

        private RectRadiusD _BorderRadius;

        protected Padding32 GetBorderWidth()
        {
            // Source may be null here, unlike in the draw handlers, because layout advice can run
            // before or after the renderer is attached.
            var sides = NullSafe.IfNotNull(Source, p => p.BorderSides);
            var padding = BorderWidth;
            // For example, with BorderWidth 2 on every side and BorderSides of Top and Bottom, the
            // result is (0, 2, 0, 2).
            return new Padding32(sides.HasLeft() ? padding.Left : 0, sides.HasTop() ? padding.Top : 0, sides.HasRight() ? padding.Right : 0, sides.HasBottom() ? padding.Bottom : 0);
        }

        [Responsive.EventHandlerAttribute]
        private Padding32 LayoutPaddingAdvice(XView view, Func<XView, Padding32> proceed)
        {
            // The border width is added to the padding from the rest of the advice chain, so
            // layout reserves room for the border.
            return proceed(view) + GetBorderWidth();
        }

        [Responsive.EventHandlerAttribute]
        private void OffsetBoundsChanged(object sender, XBoundsChangedEventArgs e)
        {
            Source.RequestRepaint();
        }

        [Responsive.EventHandlerAttribute]
        private void DrawBackground(object sender, XDrawEventArgs e)
        {
            var borderWidth = GetBorderWidth();

            // bgRound is the inner shape, with the border removed from the bounds. For a 100x40
            // bounds and a 1 px border on each side, it is 98x38, and inflating it back gives the
            // 100x40 outer shape.
            var bgRound = new RoundRectD(e.Bounds.DeflateCopy(borderWidth), BorderRadius);
            var borderRound = bgRound.InflateCopy(borderWidth);

            if (!Source.BackBrush.IsEmpty)
            {
                // The background is filled out to the outer edge, so the border drawn next lies
                // over it.
                e.Context().AddRoundRect(borderRound);
                e.Context().Fill(Source.BackBrush);
            }

            var sides = Source.BorderSides;
            // The border is skipped when there is no brush, no enabled side, or zero width.
            if (!Source.BorderBrush.IsEmpty && sides != RectEdges.None && borderWidth != 0)
            {
                // Save and Restore keep the even-odd fill rule from leaking into later drawing on
                // the shared context.
                e.Context().Save();
                e.Context().AddRoundRect(bgRound);
                e.Context().AddRoundRect(borderRound);
                // With both shapes in one path, even-odd filling covers only the area inside the
                // outer shape and outside the inner one, which is the border ring.
                e.Context().FillRule = Skybound.Cairo.FillRule.EvenOdd;
                e.Context().Fill(Source.BorderBrush);
                e.Context().Restore();
            }
        }
    }
}
