/*
 * Draws a text field on Cairo, with a one-pixel gray border unless the field is borderless and a
 * fill of the back brush inside it. While attached, it handles the source's bounds-changed and
 * padding-advice events, and it subscribes to them before the base attach runs.
 */
using System;
using System.Linq;
using Skybound;
using Skybound.Cairo;
using Skybound.Responsive;

namespace Skybound.XApp.Cairo
{
	public class CairoTextFieldRenderer <TTextField>: CairoTextViewRenderer <TTextField> where TTextField: XTextField
	{
		protected override void OnAttach()
		{
			this.Source.CueTextEffects = CairoTheme.Brush(160, 96);
			this.Source.OffsetBoundsChanged += this.OffsetBoundsChanged;
			this.Source.TextPaddingAdvice += this.TextPaddingAdvice;
			
			base.OnAttach();
		}
		
		protected override void OnDetach()
		{
			this.Source.OffsetBoundsChanged -= this.OffsetBoundsChanged;
			this.Source.TextPaddingAdvice -= this.TextPaddingAdvice;
			
			base.OnDetach();
		}		

		public override Skybound.Brush BackBrush
		{
			get { return CairoTheme.Brush(256, 24);}
		}
	
		public virtual void OffsetBoundsChanged(object sender, XBoundsChangedEventArgs e)
		{
			// Repaints only when the size changed while the location matches the offset location,
			// and only if a border is drawn.
			if (e.OldBounds.Size != this.Source.Size && e.OldBounds.Location == this.Source.OffsetLocation && !this.Source.Borderless) {
				this.Source.RequestRepaint();
			}
		}
		
		Padding32 TextPaddingAdvice(XTextView source, Func<XTextView, Padding32> proceed)
		{
			// Padding is the larger of the border padding (zero when borderless) and the padding
			// that the rest of the chain proposes.
			return Padding32.Max(this.Source.Borderless? 0: this.BorderPadding, proceed(source));
		}
		
		protected virtual Padding32 BorderPadding
		{
			get {return XScreenScaleExtensions.ScaleX(3);}
		}

		protected override void DrawBackground(object sender, XDrawEventArgs e)
		{
			if (e.Handled)
				return;

			int borderPadding = 0;
									
			if (!this.Source.Borderless) {
				e.Context().StrokeRect(Skybound.Brush.FromGray(CairoTheme.Dark? 64: 192), e.Bounds.AdjustForStroke(1));
				// Deflating the fill by one keeps it off the one-pixel stroke.
				borderPadding = 1;
			}
			
			var backBrush = this.BackBrush;
			
			if (!backBrush.IsEmpty)
				e.Context().FillRect(this.BackBrush, e.Bounds.DeflateCopy(borderPadding));
				
			// Marking the event handled makes later calls return early at the check above.
			e.Handled = true;		
		}
	}			
}
