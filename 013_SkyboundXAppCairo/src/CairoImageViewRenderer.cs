/*
 * Renders an image view by filling its BackBrush and drawing the image at its own size, aligned
 * within the bounds. Layout advice keeps the compressed size at least as large as the image. A
 * size change causes a repaint only when there is an image or a background to redraw.
 */
using System;
using System.Linq;
using Skybound;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Responsive.Layout;

namespace Skybound.XApp.Cairo
{
    public class CairoImageViewRenderer<TImageView> : XViewRenderer<TImageView>
        where TImageView : XImageView
    {
        [Responsive.EventHandlerAttribute]
        protected virtual void OffsetBoundsChanged(object sender, XBoundsChangedEventArgs e)
        {
            // Bound changes that only move the view, keeping the same size, do not repaint.
            if (Source.Size != e.OldBounds.Size)
            {
                if (Source.Image != null || !Source.BackBrush.IsEmpty)
                {
                    Source.RequestRepaint();
                }
            }
        }

        [Responsive.EventHandlerAttribute]
        protected virtual void DrawBackground(object sender, XDrawEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            var backBrush = Source.BackBrush;
            if (!backBrush.IsEmpty)
            {
                e.Context().FillRect(backBrush, e.Bounds);
            }
        }

        [Skybound.Responsive.EventHandlerAttribute]
        private Size32 GetCompressedSizeAdvice(XView arg1, ILayoutSizeInput arg2, Func<XView, ILayoutSizeInput, Size32> proceed)
        {
            // Takes the larger of the size the rest of the chain produces and the image size. For
            // example, 20x50 and a 32x32 image give 32x50.
            return Size32.Max(proceed(arg1, arg2), NullSafe.IfNotNull(Source.Image, image => image.Size));
        }

        [Responsive.EventHandlerAttribute]
        protected virtual void DrawContent(object sender, XDrawEventArgs e)
        {
            if (e.Handled || Source.Image == null)
            {
                return;
            }

            var imageSize = Source.Image.Size;
            // The image is not scaled to the view. A rectangle of exactly the image size is placed
            // inside the integer bounds according to ImageAlignment.
            var imageBounds = e.Bounds.ToRect32().AlignCopy(imageSize, Source.ImageAlignment);

            // The event args object itself is passed as the drawing surface, at full alpha (256).
            Source.Image.Draw(e, imageBounds, 256.0, ThemeFlags);
        }
    }
}
