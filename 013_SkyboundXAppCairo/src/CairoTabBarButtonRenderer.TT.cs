/*
 * Draws one tab of a tab bar. The background comes from the tab's checked and highlighted state,
 * and the text colours come from whether it is checked. On vertical bars it also paints a fade
 * over text that runs too long, and it outlines an unchecked tab while its menu is pressed.
 * Content padding leaves room on the right for a right-aligned close button, and it is recomputed
 * whenever the close-button settings or the tab's size change. DrawImage also positions the close
 * button, so its bounds are refreshed on every paint.
 */
using System;
using Skybound;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.TextRendering;

namespace Skybound.XApp.Cairo
{
	public class CairoTabBarButtonRenderer<TTabBarButton> : CairoButtonRenderer<TTabBarButton>, ICairoTabBarButtonRenderer
		where TTabBarButton : XTabBarButton
	{
		/// <summary>
		/// Shared by every instance. DrawContent builds it once, on the first vertical-bar paint,
		/// as an alpha gradient that runs from transparent on the left to solid black.
		/// </summary>
		private static ImageSurface ContentFadeOutMask;

		public CairoTabBarButtonRenderer()
		{
			// Source may still be null here; NullSafe then returns false, so the padding uses the
			// vertical left inset of 6 and the plain right extra of 2 scaled pixels.
			UpdateContentPaddingExtra();

			ContentAlignment = XHorizontalAlignment.Left;
		}

		protected override Padding32 FocusRingDrawingPadding { get { return Padding32.Empty; } }

		protected override void MouseEnter(object sender, EventArgs e)
		{
			//Do nothing.
		}

		private bool IsHorizontal
		{
			// True only when the parent is an XTabBar with horizontal orientation; a null Source
			// or any other parent gives false.
			get { return NullSafe.IfNotNull(Source, s => (s.ParentView as XTabBar)?.Orientation == XOrientation.Horizontal); }
		}

		[EventHandler]
		protected virtual void HasCloseButtonChanged(object sender, EventArgs e)
		{
			UpdateContentPaddingExtra();
		}

		[EventHandler]
		protected virtual void CloseButtonAlignmentChanged(object sender, EventArgs e)
		{
			UpdateContentPaddingExtra();
		}

		[EventHandler]
		protected virtual void OffsetBoundsChanged(object sender, XBoundsChangedEventArgs e)
		{
			// Repaints and recomputes padding only when the size really changed and the new size
			// is not empty.
			if (e.OldBounds.Size != Source.Size)
			{
				if (!Source.Size.IsEmpty)
				{
					Source.RequestRepaint();

					UpdateContentPaddingExtra();
				}
			}
		}

		private void UpdateContentPaddingExtra()
		{
			// Example at scale 1 on a horizontal bar with a right close button 15 wide: the base
			// padding (4,3,4,3) gains 15 on the right, giving (4,3,19,3).
			this.ContentPaddingExtra = (new Padding32(IsHorizontal ? 4 : 6, 3, 4, 3)).ScaleCopy() + new Padding32(0, 0, NullSafe.IfNotNull(Source, s => s.HasCloseButton && s.CloseButtonAlignment == XLeftRightAlignment.Right) ? GetCloseButtonWidth() : 2.ScaleX(), 0);
		}

		private int GetCloseButtonWidth()
		{
			// Font height without line gap plus one scaled pixel, truncated, but never under 15; a
			// 13 px font gives max(15, 14) = 15.
			return Math.Max(15, (int)(XPlatform.Current.DialogFont.GetFontFace().Metrics.HeightWithoutLineGap + 1.ScaleY()));
		}

		public override XThemeFlags ThemeFlags
		{
			get
			{
				var flags = base.ThemeFlags;

				// Keeps the hot look only while the pointer is actually over the tab.
				if (!Source.IsMouseOver)
					flags = flags.Without(XThemeFlags.Hot);

				return flags;
			}
		}

		protected override TextEffects GetTextEffects(XThemeFlags flags)
		{
			// Checked tabs get white text with a faint shadow one pixel below; unchecked tabs get
			// a plain gray, lighter in the dark theme.
			if (flags.IsChecked())
			{
				var text = base.GetTextEffects(flags);
				text.Brush = Brush.White;
				text.ShadowBrush = Brush.FromGray(0, 50);
				text.ShadowOffset = new Point32(0, 1);
				return text;
			}
			else
				return Brush.FromGray(CairoTheme.Dark ? 208 : 48);

		}

		protected override void DrawBackground(object sender, XDrawEventArgs e)
		{
			var context = e.Context();
				
			var flags = this.ThemeFlags;
				
			var brush = GetOpaqueBackgroundBrush(flags, e.Bounds.Height);
			if (!brush.IsEmpty && !brush.IsTransparent)
				context.FillRect(brush, e.Bounds);

			// Marked handled even when nothing was filled.
			e.Handled = true;
		}

		public double HighlightHue { get; set; }

		/// <summary>
		/// Four cases: checked and highlighted gives the selection brush shifted to HighlightHue;
		/// checked gives the plain selection brush; unchecked and highlighted gives the hue-shifted
		/// brush blended 0.7 toward the bar's average background colour; otherwise the bar's own
		/// background. The unchecked cases expect the parent's renderer to be a
		/// CairoTabBarRenderer&lt;XTabBar&gt;.
		/// </summary>
		private Brush GetOpaqueBackgroundBrush(XThemeFlags flags, double height)
		{
			if (flags.IsChecked())
			{
				if (Source.IsHighlighted)
				{
					var brush = GetSelectionBrush(flags, height);

					return brush.SetHue(this.HighlightHue);
				}
				else
					return GetSelectionBrush(flags, height);
			}
			else
			{
				var baseBrush = ((Source.ParentView as XView).GetRenderer() as CairoTabBarRenderer<XTabBar>).BackgroundBrush;
				if (Source.IsHighlighted)
				{
					var brush = GetSelectionBrush(flags, height);

					brush = brush.SetHue(this.HighlightHue);
					return brush.Blend(baseBrush.AverageColor, 0.7f);
				}
				else
					return baseBrush;
			}
		}

		private Brush GetSelectionBrush(XThemeFlags flags, double height)
		{
			// Inactive windows draw the selection at a quarter of its saturation.
			double satmul = flags.IsWindowInactive() ? 0.25 : 1;

			var effects = SelectionTextEffects;

			return effects.Highlight.AdjustSaturation(sat => sat * satmul);
		}

		protected override void DrawContent(object sender, XDrawEventArgs e)
		{
			base.DrawContent(sender, e);

			var flags = ThemeFlags;

			//Draw a fade-out over the text if it's too long.
			if (((XTabBarButton)Source).ParentView is XTabBar && ((XTabBar)((XTabBarButton)Source).ParentView).Orientation == XOrientation.Vertical)
			{
				double tabButtonX;
				// The fade ends where the text must stop: two pixels into a right close button, or
				// the tab's right edge.
				if (Source.HasCloseButton && Source.CloseButtonAlignment == XLeftRightAlignment.Right)
					tabButtonX = e.GetBounds(Source.CloseButton).X + 2;
				else
					tabButtonX = e.Bounds.Right;

				double x = tabButtonX - 7;
				var bounds = new RectD(x, e.Bounds.Y, x + 64, e.Bounds.Height);
				if (ContentFadeOutMask == null)
				{
					ContentFadeOutMask = new ImageSurface(PixelFormat.A8, 64, 64);

					using (var renderer = new DrawingContext(ContentFadeOutMask))
						renderer.FillRect(Brush.MakeGradient(Brush.Black.SetAlpha(0), 0.09375 /* (64 - 58) / 64 */, Brush.Black, Brush.Black).SetAngle(0), 0, 0, ContentFadeOutMask.Width, ContentFadeOutMask.Height);
				}

				
				var brush = GetOpaqueBackgroundBrush(flags, bounds.Height);

				var context = e.Context();
				// Painting the tab background through the mask covers the text, from fully hidden
				// on the right to untouched on the left, so long labels fade into the background.
				context.SetSource(brush, bounds);
				context.AddRect(bounds);
				context.ClipSave();
				context.MaskPaint(ContentFadeOutMask, bounds.X, bounds.Y);
				context.Restore();
			}

			// An unchecked tab whose menu is pressed gets a 2 px outline inset by one pixel.
			if (!flags.IsChecked() && Source.IsMenuPressed)
			{
				var context = e.Context();

				context.AddRect(e.Bounds.DeflateCopy(1));
				context.Stroke(2, CairoTheme.Dark ? Brush.FromGray(256, 64) : Brush.FromGray(0, 112));
			}
		}

		protected override void DrawImage(XDrawEventArgs e, RectD bounds, XThemeFlags flags)
		{
			if (Source.HasCloseButton)
			{
				var dim = GetCloseButtonWidth();
				var localBounds = bounds.OffsetCopy(-e.Location.X, -e.Location.Y);

				// Right alignment example with Width 100, Height 24, dim 15 at scale 1: x = 100 -
				// 15 - 3 = 82, y = 12 - 7 = 5 (integer division).
				Source.CloseButton.OffsetBounds = Source.CloseButtonAlignment == XLeftRightAlignment.Right
					? new Rect32(Source.Width - dim - 3.ScaleX(), (Source.Height / 2) - (dim / 2), dim, dim)
					//Center the close button over the image.
					: new Rect32((int)Math.Round(localBounds.X + (localBounds.Width - dim) / 2 + 0.5), (int)Math.Round(localBounds.Y + (localBounds.Height - dim) / 2 - 0.25), dim, dim);
			}

			//Raise the glyph by one pixel.
			bounds.Offset(0, -1);

			// A left-aligned close button sits over the image, so the image is drawn only when
			// there is no close button or it is on the right.
			if (!Source.HasCloseButton || Source.CloseButtonAlignment == XLeftRightAlignment.Right)
			{
				var image = Source.Image;
				if (image != null)
				{
					//Pre-render the image on a low resolution display.
					if (Platform.OS == PlatformOS.MacOSX && e.Context().Target.GetPixelScale() == 1)
					{
						// On macOS at pixel scale 1 the image is first rendered into an offscreen
						// ARGB surface of its own size, then painted at the raised bounds origin;
						// the source is reset to gray afterwards.
						using (var source = new ImageSurface(PixelFormat.Argb32, image.Size.Width, image.Size.Height))
						{
							using (var dc = new DrawingContext(source))
								image.Draw(dc, new RectD(0, 0, image.Size.Width, image.Size.Height), 256, flags);

							e.Context().SetSource(source, bounds.X, bounds.Y);
							e.Context().AddRect(bounds);
							e.Context().Fill();
							e.Context().SetSourceGray(0);
						}
					}
					else
						base.DrawImage(e, bounds, flags);
				}
			}
				
		}

		protected override Size32 GlyphSize { get { return Size32.Empty; } }
	}

}
