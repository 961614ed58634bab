/*
 * Fills an overlay with the background cursor by clearing its bounds and asking the Cairo platform
 * to draw the cursor at the overlay's drawing offset, snapped down to whole device pixels.
 */
using System;
using Skybound.Responsive;

namespace Skybound.XApp.Cairo
{
    public class CairoCursorOverlayRenderer : XVisualRenderer<XCursorOverlay>
    {
        [EventHandler]
        private void DrawContent(object sender, XDrawEventArgs e)
        {
            var context = e.Context();

            context.ClearRect(e.Bounds);

            var scale = context.Target.GetPixelScale();
            // Truncation snaps to the device pixel grid: an offset of 10.7 at pixel scale 2 gives
            // 21.4, truncated to 21, then 10.5.
            var x = Math.Truncate(Source.DrawingOffset.X * scale) / scale;
            var y = Math.Truncate(Source.DrawingOffset.Y * scale) / scale;
            (XPlatform.Current as CairoPlatform).DrawCursor(Source.BackgroundCursor, e.Context().Target, x, y);

            e.Handled = true;
        }
    }
}
