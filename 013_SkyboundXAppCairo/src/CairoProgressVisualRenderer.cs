/*
 * Draws an XProgressVisual. The horizontal and vertical styles are a bordered bar with a filled
 * part, and the elliptical style is a spinning indicator. The spinner is built on demand and can
 * be replaced; a spinner set through the setter requests a repaint when its properties change.
 * GetFilledRect works out the filled part, including a sliding block, driven by animation time,
 * when progress is unknown.
 */
using System;
using System.ComponentModel;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.TextRendering;
namespace Skybound.XApp.Cairo
{
	public class CairoProgressVisualRenderer<TProgressVisual> : XVisualRenderer<TProgressVisual>, ICairoProgressVisualRenderer
		where TProgressVisual : XProgressVisual
	{
		CairoSpinningProgress _SpinningProgress;
		public CairoSpinningProgress SpinningProgress
		{
			// A spinner created here goes straight into the field, so only spinners assigned
			// through the setter are subscribed to PropertyChanged.
			get { return _SpinningProgress ?? (_SpinningProgress = CreateSpinningProgress ()); }
			set
			{
				// Moves the PropertyChanged subscription from the old spinner to the new one; null
				// is allowed on either side.
				if (_SpinningProgress != value)
				{
					if (_SpinningProgress != null)
						_SpinningProgress.PropertyChanged -= SpinningProgress_PropertyChanged;

					_SpinningProgress = value;

					if (_SpinningProgress != null)
						_SpinningProgress.PropertyChanged += SpinningProgress_PropertyChanged;
				}
			}
		}

		void SpinningProgress_PropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			if (Source != null)
				Source.RequestRepaint ();
		}

		protected virtual CairoSpinningProgress CreateSpinningProgress ()
		{
			return new CairoSpinningProgress
				{
					Brush = CairoTheme.Brush
						(Brush.MakeGradient (Brush.FromGray (192, 0), 0.5, Brush.FromGray (192, 32), Brush.FromGray (192, 192)),
						Brush.MakeGradient (Brush.FromGray (192, 0x100), 0.5, Brush.FromGray (192, 0xD4), Brush.FromGray (192, 0xC0))),
					LineWidth = 2,
					LineLength = 0.4,
					StepCount = 12
				};
		}

		[EventHandler]
		protected virtual void DrawBackground (object sender, XDrawEventArgs e)
		{
			var progressVisual = e.Target as XProgressVisual;
			if (progressVisual.Appearance == XProgressAppearance.Horizontal ||
				progressVisual.Appearance == XProgressAppearance.Vertical)
			{
				var c = e.Context ();
				// A 1-pixel border is aligned for a crisp stroke, and the fill sits inside it,
				// inset by 2.
				c.StrokeRect (CairoTheme.Dark ? Brush.FromGray (24) : Brush.FromGray (192), e.Bounds.AdjustForStroke (1));
				c.FillRect (Brush.FromHsl (152, 192, 128), GetFilledRect (e, e.Bounds.DeflateCopy (2)));
			}
			else if (progressVisual.Appearance == XProgressAppearance.Elliptical)
			{
				// The elapsed animation time, truncated to int, drives the spinner's phase.
				SpinningProgress.Draw (e.Context (), e.Bounds, (int) progressVisual.CurrentAnimationDuration);
			}
		}

		protected RectD GetFilledRect (XDrawEventArgs e, RectD unfilledBounds)
		{
			var progressVisual = (XProgressVisual) e.Target;
			RectD filledRect = unfilledBounds;
			if (progressVisual.ProgressUnknown)
			{
				RectD barBounds = filledRect;
				// Converts milliseconds to seconds; the fractional part gives the position within
				// a repeating one-second cycle.
				double animProgress = (progressVisual.CurrentAnimationDuration / 1000d);
				double animProgressFract = animProgress - Math.Floor (animProgress);
				// The block is 4 heights wide and slides from fully left of the bar to its right
				// edge. For example, with width 100 and height 10, X is -40 at 0, 30 at 0.5 and
				// nears 100 at 1. The Intersect call then clips the block to the bar.
				barBounds.X = animProgressFract * (filledRect.Width + filledRect.Height * 4) - filledRect.Height * 4;
				barBounds.Width = filledRect.Height * 4;
				filledRect.Intersect (barBounds);
			}
			else if (progressVisual.Appearance == XProgressAppearance.Horizontal)
				filledRect.Width *= progressVisual.Progress;
			else if (progressVisual.Appearance == XProgressAppearance.Vertical)
				filledRect.Top += filledRect.Height * (1 - progressVisual.Progress);
			return filledRect;
		}
	}
}
