/*
 * Paints the toolbar strip: a vertical gradient over all but the last row and a one-pixel bottom
 * line, plus a faint highlight above it in the dark theme. Its static helpers let the button and
 * text-field renderers reuse the background and the inactive-window brush adjustment.
 */
using System;
using System.Linq;

using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective.Hierarchy;

namespace Skybound.XApp.Cairo
{
	public class CairoToolBarRenderer : XViewRenderer<XView>
	{
		[EventHandler]
		void DrawBackground(object sender, XDrawEventArgs e)
		{
			DrawBackground(e.Context(), e.Bounds, this.ThemeFlags);
		}
		
		public static void DrawBackground(DrawingContext context, RectD bounds, XThemeFlags flags)
		{
			if (CairoTheme.Dark)
			{
				context.FillRect(
					AdjustForInactiveWindow(Brush.MakeGradient(Brush.FromGray(72), Brush.FromGray(48)), flags),
					bounds.SetHeightCopy(bounds.Height - 1)
					);
					
				context.FillRect(
					AdjustForInactiveWindow(Brush.FromGray(40), flags),
					new RectD(bounds.X, bounds.Bottom - 1, bounds.Width, 1)
					);
					
				context.FillRect(
					Brush.FromGray(256, 10),
					bounds.X, bounds.Bottom - 2, bounds.Width, 1
					);
			}
			else
			{
				context.FillRect(
					AdjustForInactiveWindow(Brush.MakeGradient(Brush.FromGray(224), Brush.FromGray(204)), flags),
					bounds.SetHeightCopy(bounds.Height - 1)
					);
				
				context.FillRect(
					AdjustForInactiveWindow(Brush.FromGray(192), flags),
					new RectD(bounds.X, bounds.Bottom - 1, bounds.Width, 1)
					);
			}
		}
		
		[EventHandler]
		Padding32 LayoutPaddingAdvice(XView view, Func<XView, Padding32> proceed)
		{
			// Padding is at least 4 on the top, left and right and 5 at the bottom, scaled; larger
			// proceeding values are kept.
			return Padding32.Max(
				proceed(view),
				new Padding32(4, 4, 4, 5).ScaleCopy()
				);
		}
		
		public static Brush AdjustForInactiveWindow(Brush brush, XThemeFlags flags)
		{
			if (flags.IsWindowInactive())
			{
				// Inactive windows lose all saturation. Luminance then moves toward mid gray in
				// the dark theme, so 72 becomes (72 - 128) * 0.85 + 112 = 64.4, floored at 0. In
				// the light theme it moves 40% toward 256, so 224 becomes 236.8, capped at 256.
				brush = brush.AdjustSaturation(sat => 0);
				
				if (CairoTheme.Dark)
				{
					brush = brush.AdjustLuminance(lum => Math.Max(0, (lum - 128) * 0.85 + 112));
				}
				else
				{
					brush = brush.AdjustLuminance(lum => Math.Min(256, lum + (256 - lum) * 0.4));
				}
			}
			
			return brush;
		}
		
		void OnIsActivatedChannelChanged(Selective.IChannelEnumerator<bool> opt)
		{
			if (this.Source != null)
			{
				this.Source.RequestRepaint();
			}
		}
	}
}
