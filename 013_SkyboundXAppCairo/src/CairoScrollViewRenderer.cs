/*
 * Paints a scroll view. The background is filled inside the border using the enabled or disabled
 * brush, chosen from the scrollable child's IsEnabled. After the children draw, the grip is filled
 * if it is visible, and a one-unit border is stroked unless Borderless is set. EdgePaddingAdvice
 * keeps the content's edge padding at least as large as that border.
 */
using System;
using System.Linq;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.TextRendering;

namespace Skybound.XApp.Cairo
{
	public class CairoScrollViewRenderer<TScrollView> : XViewRenderer<TScrollView>, ICairoScrollViewRenderer
		where TScrollView : XScrollView
	{
		private Brush _BackBrush, _BackBrushDisabled;
		
		/// <summary>
		/// One when bordered and zero when borderless. The border stroke, the background inset and
		/// the padding advice all use this value.
		/// </summary>
		private int BorderWidth { get { return ((Source.Borderless) ? 0 : 1); } }

		[EventHandler]
		private void DrawChildrenComplete(object sender, XDrawEventArgs e)
		{
			if(Source.Grip.IsVisible) {
				DrawingContext cairo = e.Context();
				cairo.FillRect(Brush.FromGray((CairoTheme.Dark) ? 48.0 : 225.0), e.TranslateFromLocal(Source.Grip.OffsetBounds));
			}
			
			if(!Source.Borderless) {
				DrawingContext cairo = e.Context();
				cairo.StrokeRect(Brush.FromGray((CairoTheme.Dark) ? 64.0 : 192.0), e.Bounds.AdjustForStroke(BorderWidth));
			}
		}

		[EventHandler]
		protected virtual Padding32 EdgePaddingAdvice(XScrollView source, Func<XScrollView, Padding32> proceed)
		{
			// Combines the border padding with the next advice's result through Padding32.Max.
			return Padding32.Max((Source.Borderless ? new Padding32(0) : new Padding32(BorderWidth)), proceed(source));
		}

		public Brush BackBrush
		{
			get {
				return ((_BackBrush.IsEmpty) ? CairoTheme.Brush(256.0, 32.0) : _BackBrush);
			}
			set {
				_BackBrush = value;
			}
		}

		public Brush BackBrushDisabled
		{
			get {
				return ((_BackBrushDisabled.IsEmpty) ? CairoTheme.Brush(240.0, 48.0) : _BackBrushDisabled);
			}
			set {
				_BackBrushDisabled = value;
			}
		}

		[EventHandler]
		protected virtual void DrawBackground(object sender, XDrawEventArgs e)
		{
			if(e.Handled) return;
			
			DrawingContext cairo = e.Context();
			
			// A missing scrollable child falls back to the disabled brush.
			cairo.FillRect(NullSafe.IfNotNull(Source.ScrollableChild, (v) => (v.IsEnabled) ? BackBrush : BackBrushDisabled, BackBrushDisabled), e.Bounds.DeflateCopy(BorderWidth));
		}
	}
}
