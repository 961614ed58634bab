/*
 * Paints dialog windows with a solid theme background. When window activation changes, it
 * refreshes the focused view.
 */
using System;

using Skybound.Cairo;
using Skybound.Responsive;

namespace Skybound.XApp.Cairo
{
	public class CairoWindowRenderer<TWindow> : XViewRenderer<TWindow>
		where TWindow : XWindow
	{
		[EventHandler]
		void DrawBackground(object sender, XDrawEventArgs e)
		{
			if (this.Source is XDialog)
			{
				DrawingContext context = e.Context();
				
				// Fill the dialog's background with white (light theme) or very dark gray (dark theme).
				context.Paint(Brush.FromGray(CairoTheme.Dark ? 32 : 256));
			}
		}
		
		[EventHandler]
		void IsActivatedChanged(object sender, EventArgs e)
		{
			// A focused text view rebuilds its text layout attribute map first, then any focused
			// view is repainted.
			var textView = this.Source.FocusedView as XTextView;
			if (textView != null)
			{
				textView.UpdateTextLayoutAttributeMap();
			}

			if (this.Source.FocusedView != null)
			{
				this.Source.FocusedView.RequestRepaint();
			}
		}
	}
}
