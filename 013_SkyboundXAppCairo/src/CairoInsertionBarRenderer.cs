/*
 * Draws an insertion marker whose direction follows the source's insert edge. A left or right edge
 * gives a horizontal bar across the bounds, and a top or bottom edge gives a vertical one. Below 6
 * pixels in the relevant size it is a plain 2-pixel bar; otherwise the bar has 6-pixel flared
 * ends. The shape is stroked and then filled in contrasting grays.
 */
using System;
using Skybound;
using Skybound.Cairo;
using Skybound.Responsive;
namespace Skybound.XApp.Cairo
{
	public class CairoInsertionBarRenderer : XVisualRenderer<XInsertionBar>
	{
		protected override void OnAttach ()
		{
			base.OnAttach ();
			// The 6x6 minimum matches the threshold DrawContent uses to choose between the plain
			// and flared shapes.
			Source.MinimumSize = new Size32 (6, 6);
		}
		
		[EventHandler]
		protected virtual void DrawContent (object sender, XDrawEventArgs e)
		{
			var c = e.Context ();
			if (Source.InsertEdge == RectEdges.Left || Source.InsertEdge == RectEdges.Right) {
				if (Source.Width < 6) {
					// Plain bar 2 pixels thick on the truncated vertical midpoint; for example,
					// CenterY 10.5 becomes 10, giving rows 9 to 11.
					c.AddRect (e.Bounds.X, (int)e.Bounds.CenterY - 1, e.Bounds.Width, 2);
				} else {
					// The path starts 3 above the center on the left edge and steps 2 in to the
					// shaft. It runs to 2 short of the right edge, flares out, drops 6 and steps
					// back. It then returns along the shaft's lower side and flares out again on
					// the left, leaving a 2-thick shaft with 6-tall ends.
					c.MoveTo (e.Bounds.X, (int)e.Bounds.CenterY - 3);
					c.AddLineToRel (2, 2);
					c.AddLineTo (e.Bounds.Right - 2, (int)e.Bounds.CenterY - 1);
					c.AddLineToRel (2, -2);
					c.AddLineToRel (0, 6);
					c.AddLineToRel (-2, -2);
					c.AddLineTo (e.Bounds.X + 2, (int)e.Bounds.CenterY + 1);
					c.AddLineToRel (-2, 2);
					c.ClosePath ();
				}
			} else if (Source.InsertEdge == RectEdges.Top || Source.InsertEdge == RectEdges.Bottom) {
				if (Source.Height < 6) {
					c.AddRect ((int)e.Bounds.CenterX - 1, e.Bounds.Y, 2, e.Bounds.Height);
				} else {
					c.MoveTo ((int)e.Bounds.CenterX + 3, e.Bounds.Y);
					c.AddLineToRel (-2, 2);
					c.AddLineTo (e.Bounds.RightBottom - new Size32 (2, 2));
					c.AddLineToRel (2, 2);
					c.AddLineToRel (-6, 0);
					c.AddLineToRel (2, -2);
					c.AddLineTo ((int)e.Bounds.CenterX - 1, e.Bounds.Y + 2);
					c.AddLineToRel (-2, -2);
					c.ClosePath ();
				}
			}
			var themeFlags = ThemeFlags;
			c.LineWidth = 2;
			// StrokePreserve keeps the path so Fill can reuse it; the outline and the fill use
			// opposite grays picked by CairoTheme.Dark, so the marker contrasts in both themes.
			c.StrokePreserve (Brush.FromGray (CairoTheme.Dark ? 0 : 0x100, 0xc0));
			c.LineWidth = 1;
			c.Fill (Brush.FromGray (CairoTheme.Dark ? 0x100 : 0, 0xc0));
			e.Handled = true;
		}
	}
}
