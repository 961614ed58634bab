/*
 * Drives an XAnimationClock from a repeating event-loop callback, exposes the sampled progress as
 * Value, and raises NextFrame on each tick. Start, Resume, Stop and Finish manage both the
 * callback and the clock's start time. IsRunning is true exactly while a callback is scheduled.
 * Reversal reports 1 minus the clock value and flips the clock, so the reported value continues
 * without a jump.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Skybound.XApp
{
	public class XEventLoopAnimation : Component
	{
		XAnimationClock Clock;

		double _Value;

		IXEventLoopCallback Callback;
		long StopTimestamp;
		bool _IsReversed;
		/// <summary>
		/// Milliseconds between frames; the setter clamps it to at least 1.
		/// </summary>
		int _Interval = 10;

		public XEventLoopAnimation()
		{
			Clock.Duration = 1000;
		}

		protected override void Dispose(bool disposing)
		{
			Stop();
			base.Dispose(disposing);
		}

		public XAnimationClock GetClock()
		{
			return Clock;
		}

		[Description("The kind of curve used to calculate animated value.")]
		[DefaultValue(XAnimationCurve.Linear)]
		public XAnimationCurve Curve
		{
			get{return Clock.Curve;}
			set{Clock.Curve = value;}
		}

		[Description("Determines if and how the animation repeats.")]
		[DefaultValue(XAnimationRepeatMode.None)]
		public XAnimationRepeatMode RepeatMode
		{
			get{return Clock.RepeatMode;}
			set{Clock.RepeatMode = value;}
		}

		[Description("The duration of the animation, in milliseconds.")]
		[DefaultValue(1000)]
		public int Duration
		{
			get{return Clock.Duration;}
			set{Clock.Duration = value;}
		}

		[Description("The minimum amount of time which must elapse between consecutive frames.")]
		[DefaultValue(10)]
		public int Interval
		{
			get {return _Interval;}
			
			set
			{
				value = Math.Max(value, 1);
				
				if (_Interval != value)
				{
					_Interval = value;
					
					// Reschedules a running animation so the new interval takes effect.
					if (Callback != null) this.RescheduleCallback();
				}
			}
		}

		[Browsable(false)]
		public double Value
		{
			get {return _Value;}
		}

		public void Start()
		{
			if (Callback == null)
			{
				RescheduleCallback();
				// Start always restarts from iteration 0 and samples Value at once.
				Clock.SetStartTime();
			}
			else
			{
				Clock.SetStartTime();
			}

			UpdateValue();
		}

		public void Resume()
		{
			if (Callback == null)
			{
				RescheduleCallback();
				// StopTimestamp holds the ticks elapsed at Stop. Subtracting it from now resumes
				// at the same point, so an animation stopped 300 ms in gets a start 300 ms ago.
				Clock.SetStartTime(Stopwatch.GetTimestamp() - StopTimestamp);
				// Stop flips a reversed clock back before storing the elapsed time, so it is
				// flipped again here after restoring.
				if (_IsReversed) Clock.Flip();
			}
		}

		public void Stop()
		{
			if (Callback != null)
			{
				Callback.Cancel();
				Callback = null;
				if (_IsReversed) Clock.Flip();
				StopTimestamp = Stopwatch.GetTimestamp() - Clock.StartTimestamp;
			}
		}

		public void Finish()
		{
			Clock.SetStartTime(Clock.EndTimestamp);
			Stop();
			// Sets the end value for the current direction and raises NextFrame, even if the
			// animation wasn't running.
			if (_IsReversed) _Value = 0.0; else _Value = 1.0;
			OnNextFrame(EventArgs.Empty);
		}

		public bool Reversed
		{
			get {return _IsReversed;}
			
			set
			{
				if (value != _IsReversed)
				{
					// Only a running animation flips the clock and mirrors Value; a stopped one
					// just records the flag, which Resume applies.
					if (this.IsRunning)
					{
						Clock.Flip();
						_Value = 1.0 - _Value;
					}

					_IsReversed = !_IsReversed;
				}
			}
		}

		[Browsable(false)]
		public bool IsRunning
		{
			get {return Callback != null;}
		}

		void RescheduleCallback()
		{
			// Cancels first, so only one callback is scheduled at a time.
			if (Callback != null) Callback.Cancel();
			Callback = XEventLoop.Current.ScheduleCallback(EventLoopCallback, this.Interval, true);
		}

		void UpdateValue()
		{
			if (_IsReversed)
			{
				_Value = 1.0 - Clock.GetValue();
			}
			else
			{
				_Value = Clock.GetValue();
			}
		}

		void EventLoopCallback()
		{
			// Ignores a tick that arrives after Stop cleared the callback.
			if (Callback == null) return;

			UpdateValue();

			// Stops when a reversed, non-repeating animation reaches 0, or when a forward one
			// reaches 1; the final frame is still raised.
			if (((RepeatMode == XAnimationRepeatMode.None) && _IsReversed && _Value <= 0.0) || (!_IsReversed && _Value >= 1.0))
			{
				Stop();
			}

			OnNextFrame(EventArgs.Empty);
		}

		public event EventHandler NextFrame;

		protected virtual void OnNextFrame(EventArgs e)
		{
			if (NextFrame != null) NextFrame(this, e);
		}

	}
}
