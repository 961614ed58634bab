/*
 * Draws and sizes toolbar buttons as joined segments. The theme flags decide the fill and border
 * gradients, which corners are rounded, and whether a separator and a group gap follow. Every fill
 * and stroke goes through CairoToolBarRenderer.AdjustForInactiveWindow, so buttons fade with the
 * bar. CreateImage turns one alpha mask into tinted surfaces keyed by flag combinations, which
 * DrawContent draws centered using the current flags.
 */
using System;
using System.Linq;

using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective;
using Skybound.Selective.Hierarchy;

namespace Skybound.XApp.Cairo
{
	public class CairoToolBarButtonRenderer : XButtonRenderer<XButton>
	{
		protected override Action OnAttachAction()
		{
			// Appends the drawing-padding allocation to the base attach action. DrawBackground
			// extends its clip one pixel below the bounds and can move the left edge out by one.
			return base.OnAttachAction() + this.Source.AllocateDrawingPadding(new Padding32(1, 0, 0, 1));
		}
		
		[EventHandler]
		protected virtual Size32 GetCompressedSizeAdvice(XView view, ILayoutSizeInput sizeInput, Func<XView, ILayoutSizeInput, Size32> proceed)
		{
			// Ignores the proceeding size, so a compressed button is always 24 by 22, scaled.
			return new Size32(24, 22).ScaleCopy();
		}
		
		[EventHandler]
		protected virtual Padding32 LayoutMarginAdvice(XView source, Func<XView, Padding32> proceed)
		{
			// Only the last button of a group gets GroupLayoutMargin added. It also needs a
			// visible sibling after it and a position other than Right, so no gap trails the final
			// button.
			var result = proceed(source);
			
			if (this.ThemeFlags.IsLast())
			{
				if (this.Source.FollowingSiblings<XVisual>().Where(v => v.IsVisible).FirstOrDefault() != null && this.Source.Position != StackPosition.Right)
				{
					result += this.GroupLayoutMargin;
				}
			}
			
			return result;
		}
		
		protected virtual Padding32 GroupLayoutMargin
		{
			get
			{
				return new Padding32(0, 0, 6, 0).ScaleCopy();
			}
		}
		
		[EventHandler]
		protected virtual void DrawBackground(object sender, XDrawEventArgs e)
		{
			DrawingContext context = e.Context();
			
			// The corner edits below apply only to this local scaled radius.
			RectRadiusD cornerRadius = this.CornerRadius.ScaleCopy();
			
			XThemeFlags flags = this.ThemeFlags;
			
			// Draw the button's background.
			Brush backgroundBrush, borderBrush;
			
			if (!flags.IsChecked())
			{
				// Unchecked: the light theme uses near-white gradients and the dark theme uses
				// mid-gray ones, each darker when pressed.
				backgroundBrush =
					(!CairoTheme.Dark) ?
					(!flags.IsPressed()) ? Brush.MakeGradient(Brush.FromGray(256), Brush.FromGray(240)) : Brush.MakeGradient(Brush.FromGray(230), Brush.FromGray(220))
					:
					(!flags.IsPressed()) ? Brush.MakeGradient(Brush.FromGray(90), Brush.FromGray(56)) : Brush.MakeGradient(Brush.FromGray(40), Brush.FromGray(30));
				
				if (flags.IsCheckedMixed())
				{
					// Mixed state pulls luminance 20% toward 144: a 256 stop becomes 144 + 112 *
					// 0.8 = 233.6, and a 56 stop becomes 73.6.
					backgroundBrush = backgroundBrush.AdjustLuminance(lum => 144 + (lum - 144) * 0.8);
				}
				
				borderBrush =
					!CairoTheme.Dark ?
					Brush.MakeGradient(Brush.FromGray(210), 0.8, Brush.FromGray(207), Brush.FromGray(178)) :
					Brush.MakeGradient(Brush.FromGray(60), 0.8, Brush.FromGray(50), Brush.FromGray(38));
			}
			else
			{
				// Checked buttons invert the contrast: dark fills in the light theme and light
				// fills in the dark theme, each darker when pressed.
				backgroundBrush =
					(!CairoTheme.Dark) ?
					(!flags.IsPressed()) ? Brush.MakeGradient(Brush.FromGray(110), Brush.FromGray(100)) : Brush.MakeGradient(Brush.FromGray(90), Brush.FromGray(80))
					:
					(!flags.IsPressed()) ? Brush.MakeGradient(Brush.FromGray(220), Brush.FromGray(160)) : Brush.MakeGradient(Brush.FromGray(184), Brush.FromGray(156));
				
				borderBrush =
					(!CairoTheme.Dark) ?
					(!flags.IsPressed()) ? Brush.MakeGradient(Brush.FromGray(98), Brush.FromGray(90)) : Brush.MakeGradient(Brush.FromGray(88), Brush.FromGray(80))
					:
					Brush.MakeGradient(Brush.FromGray(70), 0.8, Brush.FromGray(60), Brush.FromGray(48));
			}
			
			RectD bounds = e.Bounds;
			
			// Attachments.
			if (!flags.IsLast() || !flags.IsFirst())
			{
				// A button joined to a neighbor clips to its bounds plus one pixel below, so the
				// stroke edges moved outward below are cut off. The clip rectangle is taken before
				// bounds changes.
				e.Context().ClipSave(bounds.AddLTRBCopy(0, 0, 0, 1));
			}
			
			if (!flags.IsLast())
			{
				// Do not round the right corners.
				cornerRadius.TopRight = SizeD.Empty;
				cornerRadius.BottomRight = SizeD.Empty;
				
				// Put the stroke to the right and an extra pixel out of view.
				bounds.Right += 1;
			}
			
			if (!flags.IsFirst())
			{
				// Do not round the left corners.
				cornerRadius.TopLeft = SizeD.Empty;
				cornerRadius.BottomLeft = SizeD.Empty;
				
				// Put the stroke to the left and an extra pixel out of view.
				bounds.Left -= 1;
			}
			
			// Draw the button's fill and border.
			context.FillRoundRect(CairoToolBarRenderer.AdjustForInactiveWindow(backgroundBrush, flags), bounds.AdjustForStroke(1), cornerRadius);
			// Fill and stroke share the same rectangle and radii, so on a joined side the stroke
			// falls outside the clip.
			context.StrokeRoundRect(CairoToolBarRenderer.AdjustForInactiveWindow(borderBrush, flags), bounds.AdjustForStroke(1), cornerRadius);
			
			// Draw the button's separator.
			if (!flags.IsLast())
			{
				// The separator sits one pixel inside the original right edge. With an original
				// right of 50, bounds.Right becomes 51 and the line is drawn at x 49, inset one
				// pixel top and bottom.
				context.FillRect(Brush.FromGray(0, 32), new RectD(bounds.Right - 2, bounds.Top + 1, 1, bounds.Height - 2));
			}
			
			// Restore clip.
			if (!flags.IsLast() || !flags.IsFirst())
			{
				// Pops the clip pushed above. The condition must match the ClipSave condition so
				// saves and restores stay balanced.
				e.Context().Restore();
			}
		}
		
		/// <summary>
		/// The integer converts implicitly to a RectRadiusD, and DrawBackground scales it before
		/// use.
		/// </summary>
		protected virtual RectRadiusD CornerRadius { get { return 4; } }
		
		[EventHandler]
		protected virtual void DrawContent(object sender, XDrawEventArgs e)
		{
			if (this.Source.Image != null)
			{
				// Passes the current theme flags so the image can pick the variant registered for
				// them in CreateImage.
				this.Source.Image.Draw(e.Context(), this.GetImageBounds(e), 256, this.ThemeFlags);
			}
			
			// With no image nothing is drawn, yet the event is still marked handled.
			e.Handled = true;
		}
		
		protected virtual RectD GetImageBounds(XDrawEventArgs e)
		{
			// IfNotNull yields the default size for a null image, and an empty size returns
			// RectD.Empty.
			Size32 imageSize = this.Source.Image.IfNotNull(image => image.Size);
			
			if (imageSize.IsEmpty == false)
			{
				// Centers the image: bounds centered at (12, 11) with a 16 by 16 image give a
				// rectangle at (4, 3), which is then snapped to the target's pixel scale.
				RectD bounds =
					new RectD(
						e.Bounds.CenterX - imageSize.Width / 2d,
						e.Bounds.CenterY - imageSize.Height / 2d,
						imageSize.Width,
						imageSize.Height
						);
				
				return bounds.SnapToPixelGridCopy(e.Context().Target.GetPixelScale());
			}
			
			return RectD.Empty;
		}
		
		public static IXImage CreateImage(ImageSurface alphaMask, bool useCheckedImageWhenPressed = false)
		{
			Require.NotNull(alphaMask, "alphaMask");
			
			// Every surface tints the same mask with one gray brush, one surface per state.
			var image_Normal = CreateToolBarImageSurface(alphaMask, Brush.FromGray(96));
			var image_NormalPressed = CreateToolBarImageSurface(alphaMask, Brush.FromGray(176, 144));
			var image_Checked = CreateToolBarImageSurface(alphaMask, Brush.FromGray(240));
			var image_CheckedPressed = CreateToolBarImageSurface(alphaMask, Brush.FromGray(220));
			var image_CheckedMixed = CreateToolBarImageSurface(alphaMask, Brush.FromGray(128, 144));
			var image_AlternateNormal = CreateToolBarImageSurface(alphaMask, Brush.FromGray(40));
			var image_AlternateNormalPressed = CreateToolBarImageSurface(alphaMask, Brush.FromGray(176));
			var image_Inactive = CreateToolBarImageSurface(alphaMask, CairoToolBarRenderer.AdjustForInactiveWindow(Brush.MakeGradient(Brush.FromGray(128), Brush.FromGray(108)), XThemeFlags.WindowInactive));
			var image_InactiveChecked = CreateToolBarImageSurface(alphaMask, CairoToolBarRenderer.AdjustForInactiveWindow(Brush.FromGray(128, 144), XThemeFlags.WindowInactive));
			var image_InactiveAlternate = CreateToolBarImageSurface(alphaMask, CairoToolBarRenderer.AdjustForInactiveWindow(Brush.FromGray(240), XThemeFlags.WindowInactive));
			
			// Starts from the normal image and registers an alternate per flag combination. Each
			// AlternateForFlags call is made on the result of the previous one.
			IXImage image =
				CairoImage.FromSurface(image_Normal).AlternateForFlags(XThemeFlags.DarkBackground, CairoImage.FromSurface(image_CheckedPressed))
				.AlternateForFlags(XThemeFlags.Checked, CairoImage.FromSurface(image_Checked))
				.AlternateForFlags(XThemeFlags.DarkBackground | XThemeFlags.Checked, CairoImage.FromSurface(image_AlternateNormal))
				.AlternateForFlags(XThemeFlags.Disabled, CairoImage.FromSurface(image_NormalPressed))
				.AlternateForFlags(XThemeFlags.DarkBackground | XThemeFlags.Disabled, CairoImage.FromSurface(image_CheckedMixed))
				.AlternateForFlags(XThemeFlags.WindowInactive, CairoImage.FromSurface(image_Inactive))
				.AlternateForFlags(XThemeFlags.WindowInactive | XThemeFlags.Checked, CairoImage.FromSurface(image_InactiveAlternate))
				.AlternateForFlags(XThemeFlags.WindowInactive | XThemeFlags.Disabled, CairoImage.FromSurface(image_InactiveChecked))
				.AlternateForFlags(XThemeFlags.WindowInactive | XThemeFlags.DarkBackground, CairoImage.FromSurface(image_AlternateNormalPressed))
				.AlternateForFlags(XThemeFlags.WindowInactive | XThemeFlags.DarkBackground | XThemeFlags.Disabled, CairoImage.FromSurface(image_CheckedMixed))
				.AlternateForFlags(XThemeFlags.WindowInactive | XThemeFlags.DarkBackground | XThemeFlags.Checked, CairoImage.FromSurface(image_Normal));
			
			// Optionally maps Pressed, with or without Highlighted, to the checked-tint image, so
			// a pressed button shows the checked look.
			if (useCheckedImageWhenPressed)
			{
				image =
					image.AlternateForFlags(XThemeFlags.Pressed | XThemeFlags.Highlighted, CairoImage.FromSurface(image_Checked))
					.AlternateForFlags(XThemeFlags.Pressed, CairoImage.FromSurface(image_Checked));
			}
			
			return image;
		}

		private static ImageSurface CreateToolBarImageSurface(ImageSurface alphaMask, Brush fill)
		{
			Require.NotNull(alphaMask, "alphaMask");
			
			Size32 maskSize = alphaMask.GetSizeOrEmpty();
			
			// The new surface matches the mask's size and pixel scale, so both line up at 0, 0.
			var surface = new ImageSurface(PixelFormat.Argb32, maskSize.Width, maskSize.Height).SetPixelScale(alphaMask.GetPixelScale());
			
			using (var context = new DrawingContext(surface))
			{
				// Fills through the mask with the brush's average color, so a gradient brush
				// becomes one flat tint.
				context.SetSource(fill.AverageColor);
				context.MaskPaint(alphaMask, 0, 0);
				
				// When the mask carries color as well as alpha, a copy processed by
				// EraseRgbEffect.EraseIfEqual(0) is painted over the tint and then disposed.
				if (alphaMask.Content == SurfaceContent.ColorAlpha)
				{
					using (var alphaMaskGrayscale = EraseRgbEffect.EraseIfEqual(0).ApplyCopy(alphaMask))
					{
						context.SetSource(alphaMaskGrayscale, 0, 0);
						context.Paint();
					}
				}
			}
			
			return surface;
		}
	}
}
