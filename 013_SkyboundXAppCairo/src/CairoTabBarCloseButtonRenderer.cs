using System;
using Skybound;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Responsive.Layout;

namespace Skybound.XApp.Cairo
{
	public class CairoTabBarCloseButtonRenderer<TTabBarCloseButton> : XVisualRenderer<TTabBarCloseButton>
		where TTabBarCloseButton : XTabBarCloseButton
	{
		[EventHandler]
		private void DrawContent(object sender, XDrawEventArgs e)
		{
			var flags = this.ThemeFlags;

			var btn = Source.ParentVisual as XTabBarButton;
			var btnFlags = NullSafe.IfNotNull(btn, parent => parent.GetRenderer().ThemeFlags);

			//Center the close button.
			var ptr = e.Bounds.ToRect32().AlignCopy(e.Bounds.Size.ToSize32(), RectAlignment.Center);

			// A filled circle behind the glyph appears only while hovered, darker when pressed.
			if (flags.IsHot())
			{
				e.Context().AddCircle(ptr);

				e.Context().Fill
				(
					CairoTheme.Dark
						? Brush.FromGray(256, flags.IsPressed() ? 56 : 72)
						: Brush.FromGray(0, flags.IsPressed() ? 72 : 56)
				);
			}

			if (NullSafe.IfNotNull(Source.ParentVisual as XTabBarButton, tabBarButton => tabBarButton.CloseButtonIcon == XTabBarCloseButtonIcon.PowerSymbol))
			{
				// The power icon is drawn in a rectangle 2 scaled pixels larger, aligned left and
				// centred.
				var padding = new Size32(2, 2).ScaleCopy();

				CairoTabBarCloseButtonRenderer.AddPowerIcon(e.Context(), ptr.AlignCopy(ptr.Size + padding, RectAlignment.Center | RectAlignment.Left), 2);
			}
			else
				CairoTabBarCloseButtonRenderer.AddXIcon(e.Context(), ptr.DeflateCopy(3.ScaleX()), 2.ScaleX());

			// On a selected tab the glyph is near-white to stand out on the selection colour.
			var brush = btnFlags.IsChecked()
				? Brush.FromGray(256, 224)
				: Brush.FromGray(CairoTheme.Dark ? 160 : 80);
			
			e.Context().Fill(brush);
		}

		[EventHandler]
		private void MouseEnter(object sender, EventArgs e)
		{
			// The parent tab repaints too, because its look depends on the close button's hover
			// state.
			if (this.Source.ParentVisual != null)
				this.Source.ParentVisual.RequestRepaint();
		}

		[EventHandler]
		private void MouseLeave(object sender, EventArgs e)
		{
			if (this.Source.ParentVisual != null)
				this.Source.ParentVisual.RequestRepaint();
		}
		
		[EventHandler]
		private void MouseDown(object sender, XMouseEventArgs e)
		{
			this.Source.RequestRepaint();
		}

		[EventHandler]
		private void MouseUp(object sender, XMouseEventArgs e)
		{
			this.Source.RequestRepaint();
		}
	}

	public static class CairoTabBarCloseButtonRenderer
	{
		public static void AddXIcon(DrawingContext context, RectD bounds, double strokeWidth)
		{
			Require.NotNull(context, "context");

			// For a 45 degree stroke, p is the horizontal and vertical offset giving the requested
			// width; a width of 2 gives about 1.41.
			var p = Math.Sin(Math.PI / 4) * strokeWidth;

			// Outlines both bars of the X as one closed polygon, so a single fill draws the cross.
			context.NewSubPath();

			context.MoveTo(bounds.X, bounds.Y + p); //Top left.
			context.AddLineTo(bounds.X + p, bounds.Y); //Top left: make the left over.
			context.AddLineTo(bounds.CenterX, bounds.CenterY - p / 2); //Center: cross above by half on the left.

			context.AddLineTo(bounds.Right - p, bounds.Y); //Top right: cut off right.
			context.AddLineTo(bounds.Right, bounds.Y + p); //Top right: step down.
			context.AddLineTo(bounds.CenterX + p / 2, bounds.CenterY); //Center: cross beyond by half on the right.

			context.AddLineTo(bounds.Right, bounds.Bottom - p); //Bottom right: step down.
			context.AddLineTo(bounds.Right - p, bounds.Bottom); //Bottom right: make the right over.
			context.AddLineTo(bounds.CenterX, bounds.CenterY + p / 2); //Center: cross below by half on the right.

			context.AddLineTo(bounds.X + p, bounds.Bottom); //Bottom left: cut off right.
			context.AddLineTo(bounds.X, bounds.Bottom - p); //Bottom left: step up.
			context.AddLineTo(bounds.CenterX - p / 2, bounds.CenterY); //Center: cross beyond by half on the left.

			context.ClosePath();
		}

		public static void AddPowerIcon(DrawingContext context, RectD bounds, double strokeWidth)
		{
			Require.NotNull(context, "context");

			// The outer arc runs backward and the inner one forward, so closing the path gives a
			// ring open at the top.
			context.AddArcNegative(bounds.CenterX, bounds.CenterY, bounds.HalfHeight - 3, Math.PI * 1.3, Math.PI * 1.7);
			context.AddArc(bounds.CenterX, bounds.CenterY, bounds.HalfHeight - 3 - strokeWidth, Math.PI * 1.7, Math.PI * 1.3);

			context.ClosePath();

			// The power stem is a 2 by 6 rectangle in the ring's gap.
			context.AddRect(bounds.CenterX - 1, bounds.Y + 2, 2, 6);
		}
	}
}
