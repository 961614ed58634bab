/*
 * Draws progress state: a fraction clamped to 0..1, an appearance and an indeterminate flag, each
 * requesting a repaint when it changes. For the indeterminate case a timer records elapsed
 * milliseconds in CurrentAnimationDuration and repaints on every tick. The constructor ties
 * starting and stopping that timer to ProgressUnknown and to the shown state of the visual's
 * windows.
 */
using System;
using Skybound;
using Skybound.Responsive;
using SelectiveChannel = Skybound.Selective.Channel;

namespace Skybound.XApp
{
	public class XProgressVisual : XVisual
	{
		private XProgressAppearance _Appearance;
		private double _Progress;
		private bool _ProgressUnknown;

		public XProgressVisual()
			: base()
		{
			// The patch is built from ProgressUnknown, observed through ProgressUnknownChanged,
			// and from the IsShown channels of the visual's windows; its first callback starts the
			// animation timer and its second stops it.
			SelectiveChannel.ApplyPatch(
				SelectiveChannel.Where(
					SelectiveChannel.Where(
						SelectiveChannel.Invariant(this),
						self => SelectiveChannel.Create<bool>(
							() => ProgressUnknown,
							e => ProgressUnknownChanged += e,
							e => ProgressUnknownChanged -= e
						)
					),
					self => SelectiveChannel.Any(SelectiveChannel.Where(
						self.WindowChannel(),
						w => w.IsShownChannel()
					))
				),
				pv => pv.StartAnimationTimer(),
				pv => pv.StopAnimationTimer()
			);
		}

		#region Public properties

		public XProgressAppearance Appearance
		{
			get
			{
				return _Appearance;
			}

			set
			{
				if (_Appearance != value)
				{
					_Appearance = value;
					this.RequestRepaint();
				}
			}
		}

		public double Progress
		{
			get
			{
				return _Progress;
			}

			set
			{
				// Clamping happens before the comparison, so 1.5 becomes 1.0 and -0.2 becomes 0.0,
				// and setting 1.5 while Progress is already 1.0 raises no event.
				value = Math.Min(Math.Max(value, 0.0), 1.0);
				if (_Progress != value)
				{
					_Progress = value;
					RequestRepaint();
					OnProgressChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler ProgressChanged;
		protected virtual void OnProgressChanged(EventArgs e)
		{
			if (ProgressChanged != null) { ProgressChanged(this, e); }
		}

		public bool ProgressUnknown
		{
			get
			{
				return _ProgressUnknown;
			}

			set
			{
				if (_ProgressUnknown != value)
				{
					_ProgressUnknown = value;
					RequestRepaint();
					OnProgressUnknownChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler ProgressUnknownChanged;
		protected virtual void OnProgressUnknownChanged(EventArgs e)
		{
			if (ProgressUnknownChanged != null) { ProgressUnknownChanged(this, e); }
		}


		#endregion

		#region Indeterminate progress animation

		private SynchronizedTimer AnimationTimer = null;
		private DateTime AnimationStartTime;
		private double _CurrentAnimationDuration = 0;

		/// <summary>
		/// The amount of time elapsed since the animation has started in milliseconds.
		/// </summary>
		public double CurrentAnimationDuration
		{
			get
			{
				return _CurrentAnimationDuration;
			}
		}

		/// <summary>
		/// Triggers the start of the animation timer if we are not in design mode and the timer is not
		/// already running.
		/// </summary>
		private void StartAnimationTimer()
		{
			if (AnimationTimer == null)
			{
				// No timer runs while sited in design mode; an unsited visual still animates.
				if ((this.Site == null) || !this.Site.DesignMode)
				{
					AnimationStartTime = DateTime.Now;
					AnimationTimer = new SynchronizedTimer();
					AnimationTimer.Interval = 20;
					AnimationTimer.Elapsed += (s, e) => 
					{
						// Elapsed time comes from the tick's SignalTime rather than a tick count,
						// so a late tick still reports the full time since start.
						_CurrentAnimationDuration = (e.SignalTime - AnimationStartTime).TotalMilliseconds;
						RequestRepaint();
					};
					AnimationTimer.Start();
				}
			}
		}

		/// <summary>
		/// Stops the animation timer if it is running.
		/// </summary>
		private void StopAnimationTimer()
		{
			if (AnimationTimer != null)
			{
				AnimationTimer.Stop();
				// Clearing the field lets the next start create a new timer and reset
				// AnimationStartTime; CurrentAnimationDuration keeps its last value until then.
				AnimationTimer = null;
			}
		}

		#endregion
	}
}
