/*
 * Draws a toolbar text field as a rounded box whose fill and border follow the theme. Both fade
 * through CairoToolBarRenderer.AdjustForInactiveWindow when the window is inactive. One extra
 * pixel of drawing padding is reserved at the bottom.
 */
using System;

using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp.Cairo
{
	public class CairoToolBarTextFieldRenderer : CairoTextFieldRenderer<XTextField>
	{
		protected override Action OnAttachAction()
		{
			return base.OnAttachAction() + this.Source.AllocateDrawingPadding(new Padding32(0, 0, 0, 1));
		}
		
		protected override Padding32 BorderPadding
		{
			get
			{
				// macOS gets 3 units of top and bottom padding instead of 5; left and right stay
				// at 6 and 3.
				return
					Platform.OS == PlatformOS.MacOSX ?
					new Padding32(6, 3, 3, 3).ScaleCopy() :
					new Padding32(6, 5, 3, 5).ScaleCopy();
			}
		}
		
		protected override void DrawBackground(object sender, XDrawEventArgs e)
		{
			DrawingContext context = e.Context();
			
			var cornerRadius = new RectRadiusD(4).ScaleCopy();
			
			var flags = this.ThemeFlags;
			
			// Draw the textbox's background.
			if (!CairoTheme.Dark)
			{
				context.FillRoundRect(CairoToolBarRenderer.AdjustForInactiveWindow(Brush.MakeGradient(Brush.FromGray(256), Brush.FromGray(240)), flags), e.Bounds.DeflateCopy(1), cornerRadius);
			}
			else
			{
				context.FillRoundRect(CairoToolBarRenderer.AdjustForInactiveWindow(Brush.FromGray(40), flags), e.Bounds.DeflateCopy(1), cornerRadius);
			}
			
			// Draw the textbox's border.
			var borderBrush =
				!CairoTheme.Dark ?
				Brush.MakeGradient(Brush.FromGray(210), 0.8, Brush.FromGray(207), Brush.FromGray(178)) :
				Brush.MakeGradient(Brush.FromGray(60), 0.8, Brush.FromGray(52), Brush.FromGray(32));
			
			// The fill is inset by one pixel while the stroke uses stroke-adjusted bounds, so its
			// radius grows by 0.5 to stay concentric with the fill's corners.
			context.StrokeRoundRect(CairoToolBarRenderer.AdjustForInactiveWindow(borderBrush, flags), e.Bounds.AdjustForStroke(1), cornerRadius.InflateCopy(0.5));

			e.Handled = true;
		}
	}
}
