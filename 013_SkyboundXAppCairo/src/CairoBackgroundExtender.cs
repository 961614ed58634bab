/*
 * Gives a visual an optional filled background and a rounded border, drawn in one pass. The brush
 * and radius setters only repaint. Sides and width also invalidate position, because
 * `GetBorderWidth` feeds both drawing and the layout padding. Each setter does nothing when the
 * new value equals the old one.
 */
using System;
using Skybound.Cairo;
using Skybound.Responsive;

namespace Skybound.XApp.Cairo
{
    public class CairoBackgroundExtender : Extender<XVisual>
    {
        public Brush BackBrush
        {
            get { return _BackBrush; }
            set
            {
                if (_BackBrush != value)
                {
                    _BackBrush = value;
                    OnBackBrushChanged(EventArgs.Empty);
                }
            }
        }

        protected virtual void OnBackBrushChanged(EventArgs e)
        {
            if (Source != null)
                Source.RequestRepaint();
        }


        public Brush BorderBrush
        {
            get { return _BorderBrush; }
            set
            {
                if (_BorderBrush != value)
                {
                    _BorderBrush = value;
                    OnBorderBrushChanged(EventArgs.Empty);
                }
            }
        }

        protected virtual void OnBorderBrushChanged(EventArgs e)
        {
            if (Source != null)
                Source.RequestRepaint();
        }


        public RectEdges BorderSides
        {
            get { return _BorderSides; }
            set
            {
                if (_BorderSides != value)
                {
                    _BorderSides = value;
                    OnBorderSidesChanged(EventArgs.Empty);
                }
            }
        }

        protected virtual void OnBorderSidesChanged(EventArgs e)
        {
            // Changing which sides have a border changes the reserved padding, so layout must run
            // again as well as painting.
            if (Source != null)
                Source.RequestRepaint();
            if (Source is XView)
                (Source as XView).InvalidatePosition();
        }


        public Padding32 BorderWidth
        {
            get { return _BorderWidth; }
            set
            {
                if (_BorderWidth != value)
                {
                    _BorderWidth = value;
                    OnBorderWidthChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// A new width changes the layout padding as well as the drawing, so views also get their
        /// position invalidated.
        /// </summary>
        protected virtual void OnBorderWidthChanged(EventArgs e)
        {
            if (Source != null)
                Source.RequestRepaint();
            if (Source is XView)
                (Source as XView).InvalidatePosition();
        }

        public RectRadiusD BorderRadius
        {
            get { return _BorderRadius; }
            set
            {
                if (_BorderRadius != value)
                {
                    _BorderRadius = value;
                    if (Source != null)
                        Source.RequestRepaint();
                }
            }
        }

        protected virtual void OnBorderRadiusChanged(EventArgs e)
        {
            if (Source != null)
                Source.RequestRepaint();
        }

        /// <summary>
        /// Zeroes the width of every edge missing from `BorderSides`. For example, a width of 2 on
        /// all sides with only Top enabled gives (0, 2, 0, 0).
        /// </summary>
        protected Padding32 GetBorderWidth()
        {
            RectEdges sides = BorderSides;
            Padding32 width = BorderWidth;
            return new Padding32(
               sides.HasLeft() ? width.Left : 0,
               sides.HasTop() ? width.Top : 0,
               sides.HasRight() ? width.Right : 0,
               sides.HasBottom() ? width.Bottom : 0);
        }

        /// <summary>
        /// Adds the effective border on top of whatever padding the rest of the chain computes, so
        /// content is placed inside the border.
        /// </summary>
        [EventHandler("LayoutPaddingAdvice", EventHandlerRelaxation.Source)]
        private Padding32 LayoutPaddingAdvice(XView view, Func<XView, Padding32> proceed)
        {
            return proceed(view) + GetBorderWidth();
        }

        /// <summary>
        /// Any bounds change triggers a repaint, because the border and background are drawn from
        /// the current bounds.
        /// </summary>
        [EventHandler]
        private void OffsetBoundsChanged(object sender, XBoundsChangedEventArgs e)
        {
            Source.RequestRepaint();
        }

        [EventHandler]
        private void DrawBackground(object sender, XDrawEventArgs e)
        {
            Padding32 borderWidth = GetBorderWidth();

            // The border rectangle is the bounds shrunk by the border widths. Growing it back by
            // the same widths gives the background rectangle, which covers the full bounds with
            // the same radii.
            RoundRectD itemBorderRect = new RoundRectD(e.Bounds.DeflateCopy(borderWidth), BorderRadius);
            RoundRectD itemBackRect = itemBorderRect.InflateCopy(borderWidth);           

            // An empty back brush skips the background fill, leaving the area behind unpainted.
            if (!BackBrush.IsEmpty)
            {
                e.Context().AddRoundRect(itemBackRect);
                e.Context().Fill(BackBrush);
            }

            RectEdges sides = BorderSides;
            // The border is drawn only when there is a brush, at least one side and a nonzero
            // width.
            if (!BorderBrush.IsEmpty && sides != RectEdges.None && borderWidth != Padding32.Empty)
            {
                // Save and Restore keep the even-odd fill rule from carrying over to later drawing
                // on the same context.
                e.Context().Save();
                e.Context().AddRoundRect(itemBorderRect);
                e.Context().AddRoundRect(itemBackRect);
                // Even-odd filling of the two rounded rectangles paints only the ring between
                // them, which is the border.
                e.Context().FillRule = FillRule.EvenOdd;
                e.Context().Fill(BorderBrush);
                e.Context().Restore();
            }
        }

        private Brush _BackBrush;
        private Brush _BorderBrush;
        /// <summary>
        /// Borders default to all four sides, so setting only a width and brush gives a full
        /// border.
        /// </summary>
        private RectEdges _BorderSides = RectEdges.All;
        private Padding32 _BorderWidth;
        private RectRadiusD _BorderRadius;
    }
}
