/*
 * Styles a modal wait view shown inside an overlay window. While the renderer is attached, it
 * erases the overlay's background, pads the view and draws a rounded translucent panel. It also
 * enlarges the progress view's minimum size, adds a margin to the cancel button, and restyles the
 * spinner and the cancel button. OnAttach and OnDetach pair their advice subscriptions so the
 * handlers do not outlive the renderer.
 */
using System;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Selective;
using Skybound.TextRendering;

namespace Skybound.XApp.Cairo
{
	class CairoModalWaitOverlayRenderer<TModalWaitView> : XViewRenderer<TModalWaitView>
		where TModalWaitView : XModalWaitView
	{
		protected override Action OnAttachAction ()
		{
			// Pairs a subscribe delegate and an unsubscribe delegate for the source's window,
			// filtered to XOverlay windows, and combines them with the base attach action.
			return base.OnAttachAction () + Source.WindowChannel ().Where (w => w is XOverlay).ApplyPatch
				((XWindow w) => w.DrawBackground += Window_DrawBackground,
					(XWindow w) => w.DrawBackground -= Window_DrawBackground);
		}

		protected override void OnAttach ()
		{
			base.OnAttach ();
			Source.ProgressView.SizeRequestMinimumAdvice += ProgressView_SizeRequestMinimumAdvice;
			Source.CancelButton.LayoutMarginAdvice += CancelButton_LayoutMarginAdvice;
			// The spinner is restyled only when the progress visual uses a
			// CairoProgressVisualRenderer<XProgressVisual>; any other renderer is left as it is.
			var renderer = Source.ProgressView.ProgressVisual.GetRenderer () as CairoProgressVisualRenderer<XProgressVisual>;
			if (renderer != null)
				renderer.SpinningProgress.Brush = Brush.MakeGradient (Brush.FromGray (0, 128), Brush.Black);
			Source.CancelButton.SetRenderer (new OverlayButtonRenderer ());
		}

		void Window_DrawBackground (object sender, XDrawEventArgs e)
		{
			var c = e.Context ();
			// The Source operator replaces the window's pixels instead of blending over them, so
			// the previous contents are cleared.
			c.UsingOperator (CompositingOperator.Source, (Action) (delegate
			{
				// erase the background
				c.FillRect (Brush.FromGray (0, 1), e.Bounds);
			}));
			e.Handled = true;
		}

		protected override void OnDetach ()
		{
			Source.ProgressView.SizeRequestMinimumAdvice -= ProgressView_SizeRequestMinimumAdvice;
			Source.CancelButton.LayoutMarginAdvice -= CancelButton_LayoutMarginAdvice;
			base.OnDetach ();
		}

		[EventHandler]
		Padding32 LayoutPaddingAdvice (XView view, Func<XView, Padding32> proceed)
		{
			// Keeps the padding from the rest of the advice chain but raises it to at least 16.
			return Padding32.Max (proceed (view), 16);
		}

		[EventHandler]
		void DrawBackground (object sender, XDrawEventArgs e)
		{
			var c = e.Context ();
			c.FillRoundRect (Brush.FromGray (0xE8, 0xC0), e.Bounds, 12);
		}

		Size32 ProgressView_SizeRequestMinimumAdvice (XView view, Func<XView, Size32> proceed)
		{
			// For example, a proceeding size of 30x50 becomes 40x50.
			return Size32.Max (proceed (view), new Size32 (40, 40));
		}

		Padding32 CancelButton_LayoutMarginAdvice (XView view, Func<XView, Padding32> proceed)
		{
			return Padding32.Max (proceed (view), new Padding32 (0, 16, 0, 0));
		}

		class OverlayButtonRenderer : CairoButtonRenderer<XButton>
		{
			public OverlayButtonRenderer ()
			{
				ContentPaddingExtra = new Padding32 (6, 3, 6, 3);
			}

			protected override void DrawBackground (object sender, XDrawEventArgs e)
			{
				// Only the pressed state paints a background; in other states the button is drawn
				// without a background fill.
				if ((ThemeFlags & XThemeFlags.Pressed) != 0)
				{
					var c = e.Context ();
					c.FillRoundRect (Brush.FromHsl (152, 112, 160), e.Bounds, 8);
				}
			}

			protected override TextEffects GetTextEffects (XThemeFlags flags)
			{
				// Disabled is tested first, so it overrides the pressed and hot states.
				return (flags & XThemeFlags.Disabled) != 0 ? Brush.FromGray (64) :
					(flags & XThemeFlags.Pressed) != 0 ? Brush.White :
					(flags & XThemeFlags.Hot) != 0 ? Brush.FromHsl (152, 112, 128) :
					Brush.FromGray (48);
			}

			protected override DrawTextFlags GetDrawTextFlags (XDrawEventArgs e)
			{
				// Mnemonic underlines are drawn only while the button is not hot.
				return (ThemeFlags & XThemeFlags.Hot) == 0 ? DrawTextFlags.Mnemonic : DrawTextFlags.None;
			}
		}
	}
}
