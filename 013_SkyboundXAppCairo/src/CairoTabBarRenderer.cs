/*
 * Tab bar renderer. It fills a background with a fixed theme brush, invalidates the bar's position
 * when its orientation changes, and requests a repaint when window activation changes while a
 * source is attached. It also has helpers that add or remove the fill handler on a visual's
 * DrawBackground, and that pick a scroll view or the bar itself as the visual to paint.
 */
using System;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp.Cairo
{
	public class CairoTabBarRenderer<TTabBar> : XViewRenderer<TTabBar>
		where TTabBar : XTabBar
	{
		private void DrawBackgroundHandler(object sender, XDrawEventArgs e)
		{
			e.Context().FillRect(BackgroundBrush, e.Bounds);
		}

		public Brush BackgroundBrush
		{
			get {
				return CairoTheme.Brush(240.0, 44.0);
			}
		}

		[EventHandler]
		protected virtual void OrientationChanged(object sender, System.EventArgs e)
		{
			Source.InvalidatePosition();
		}

		private XVisual GetBackgroundVisual(XVisual v)
		{
			// Returns v when it is an XScrollView and otherwise falls back to the tab bar itself.
			return (v as XScrollView) ?? (XVisual)Source;
		}

		private void AttachBackgroundHandler(XVisual view)
		{
			view.DrawBackground += DrawBackgroundHandler;
		}

		private void DetachBackgroundHandler(XVisual view)
		{
			view.DrawBackground -= DrawBackgroundHandler;
		}

		private void WindowActivatedChanged(IChannelEnumerator<bool> opt)
		{
			// With no source attached there is nothing to repaint, so the change is ignored.
			if(Source != null) {
				Source.RequestRepaint();
			}
		}
	}
}
