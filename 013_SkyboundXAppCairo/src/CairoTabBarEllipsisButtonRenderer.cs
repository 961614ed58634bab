/*
 * Draws the tab bar's ellipsis (overflow) button. It paints a background only while hot or
 * pressed, and shows pressed as checked. Image and text are shifted right by the left padding, and
 * a right-pointing triangle is drawn near the right edge, with a fade behind it on vertical bars.
 */
using Skybound;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.TextRendering;

namespace Skybound.XApp.Cairo
{
	public class CairoTabBarEllipsisButtonRenderer<TTabBarEllipsisButton> : CairoButtonRenderer<TTabBarEllipsisButton>
		where TTabBarEllipsisButton : XTabBarEllipsisButton
	{
		public CairoTabBarEllipsisButtonRenderer()
		{
			ContentAlignment = XHorizontalAlignment.Left;
		}

		protected override Padding32 FocusRingDrawingPadding { get { return Padding32.Empty; } }

		private bool IsHorizontal
		{
			get { return NullSafe.IfNotNull(Source, s => (s.ParentView as XTabBar)?.Orientation == XOrientation.Horizontal); }
		}

		protected override Padding32 PushButtonPadding
		{
			get
			{
				// The right inset of 16 leaves room for the triangle drawn in DrawContent.
				return ((new Padding32(IsHorizontal ? 4 : 6, 3, 16, 3)).ScaleCopy());
			}
		}

		public override XThemeFlags ThemeFlags
		{
			get
			{
				var flags = base.ThemeFlags;

				// Pressing is shown as checked.
				if (flags.IsPressed())
					flags |= XThemeFlags.Checked;

				return flags;
			}
		}
		
		protected virtual Brush GetBackBrush(XThemeFlags flags)
		{
			// When idle, this uses the parent bar's background brush, which is null when that
			// renderer is not a CairoTabBarRenderer<XTabBar>; when hot or pressed, it uses a theme
			// gray that is darker while pressed in light mode and lighter in dark mode.
			return
				!flags.IsHot() && !flags.IsPressed()
					? NullSafe.IfNotNull((Source.ParentView as XView)?.GetRenderer() as CairoTabBarRenderer<XTabBar>, renderer => renderer.BackgroundBrush)
					: (CairoTheme.Dark
						? Brush.FromGray(flags.IsPressed() ? 56 : 32)
						: Brush.FromGray(flags.IsPressed() ? 172 : 224));
		}

		protected override void DrawBackground(object sender, XDrawEventArgs e)
		{
			var flags = this.ThemeFlags;

			if (flags.IsHot() || flags.IsPressed())
			{
				e.Context().AddRect(e.Bounds);

				e.Context().Fill(GetBackBrush(flags));
			}
		}

		protected override TextEffects GetTextEffects(XThemeFlags flags)
		{
			if (flags.IsPressed())
			{
				//Set up a drop shadow on pressed text.
				var text = base.GetTextEffects(flags);
				text.Brush = Brush.White;
				text.ShadowBrush = Brush.FromGray(0, 50);
				text.ShadowOffset = new Point32(0, 1);
				return text;
			}
			else
				return Brush.FromGray(CairoTheme.Dark ? 112 : 144);
		}

		protected override void DrawImage(XDrawEventArgs e, RectD bounds, XThemeFlags flags)
		{
			// Moves the image right by the same left padding that DrawText applies.
			bounds.X = bounds.X + PushButtonPadding.Left;

			base.DrawImage(e, bounds, flags);
		}

		protected override void DrawText(XDrawEventArgs e, string text, FontAttributes font, Rect32 textBounds, TextEffects textEffects, DrawTextFlags flags, XHorizontalAlignment alignment)
		{
			textBounds.X = textBounds.X + PushButtonPadding.Left;

			base.DrawText(e, text, font, textBounds, textEffects, flags, alignment);
		}

		protected override void DrawContent(object sender, XDrawEventArgs e)
		{
			base.DrawContent(sender, e);

			var flags = this.ThemeFlags;

			// Example at scale 1 with a right edge of 100: the triangle sits at x = 94.5, or 91.5
			// when the bar is positioned at the top.
			var x = e.Bounds.Right - 5.ScaleX() - 0.5;

			if (((XTabBarEllipsisButton)Source).ParentView.Position == StackPosition.Top)
				x -= 3.ScaleX();

			if (!this.IsHorizontal)
			{
				var backBrush = GetBackBrush(flags);

				// From w2 to the right edge is filled solid; the three pixels from w1 to w2 fade
				// in from transparent, so text slides under the triangle.
				double w1 = x - 10.ScaleX(), w2 = x - 7.ScaleX();

				e.Context().FillRect(backBrush, RectD.FromLTRB(w2, e.Bounds.Y, e.Bounds.Right, e.Bounds.Bottom));

				e.Context().FillRect(Brush.MakeGradient(backBrush.SetAlpha(0), backBrush).SetAngle(0), RectD.FromLTRB(w1, e.Bounds.Y, w2, e.Bounds.Bottom));
			}

			CairoDisclosureTriangleRenderer.AddTriangle(e.Context(), new PointD(x, e.Bounds.CenterY), 4.ScaleX(), 4.ScaleX() * 2 - 1.0, Direction.Right);

			e.Context().Fill(flags.IsPressed() ? Brush.FromGray(256, 192) : Brush.FromGray(144));
		}
	}
}
