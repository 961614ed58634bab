using System;

namespace Skybound.TextRendering
{
    public static class FontFaceExtensions
    {
        /// <summary>
        /// Measures the dimensions of a <see cref="String"/> as it <b>would</b> appear if rendered.
        /// </summary>
        /// <param name="text">The string to measure.</param>
        /// <returns>The dimensions of the string, with and without bearing.</returns>
        public static TextMetrics MeasureText(this IFontFace fontFace, String text, TextRuntime textRuntime = null)
        {
            Require.NotNull(fontFace, "fontFace");
            if (text == null) text = "";
            if (textRuntime == null) textRuntime = TextRuntime.Default;

            using (var tl = textRuntime.CreateTextLayout())
            {
                tl.ReplaceText(0, 0, text);
                tl.DefaultFontAttributes = fontFace.Attributes;
                // An effectively unbounded layout size keeps the text from wrapping, so the
                // measurement covers a single unbroken run.
                tl.LayoutSize = new Size32(int.MaxValue, int.MaxValue);
                // A visible brush is assigned, presumably so that every glyph yields drawing
                // rectangles. The colour has no effect on the metrics.
                tl.DefaultTextEffects = Brush.Black;
                var drawingRects = tl.GetDrawingRects(0, tl.TextLength);

                var boundsRect = drawingRects.UnionRectangle();
                var advanceSize = tl.GetSize();

                // The left bearing is how far ink extends left of the origin. For example, bounds
                // X = -1 gives a left bearing of 1. The right bearing is ink past the advance: a
                // bounds right of 22 and an advance of 20 give 2.
                return new TextMetrics(advanceSize.Width, advanceSize.Height, -(float)boundsRect.X, (float)boundsRect.Right - advanceSize.Width);
            }
        }
    }
}
