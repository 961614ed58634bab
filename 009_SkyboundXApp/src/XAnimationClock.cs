/*
 * Computes animation progress from Stopwatch timestamps. A start timestamp and a duration in
 * milliseconds give an iteration count, which the repeat mode folds into 0..1 and the curve then
 * reshapes. The struct holds no timer, so callers set the start time and sample GetValue for each
 * frame. Flip and SetStartTimeForIteration move the start timestamp so that the current moment
 * maps to a different iteration.
 */
using System;
using System.Diagnostics;

namespace Skybound.XApp
{
	public struct XAnimationClock
	{
		/// <summary>
		/// Packs both enums into one int: bits 16-31 hold Curve and bits 0-15 hold RepeatMode, and
		/// each setter keeps the other half intact.
		/// </summary>
		int Curve_RepeatMode;
		int _Duration;

		long _StartTimestamp;

		public XAnimationCurve Curve
		{
			get
			{
				return (XAnimationCurve)(ushort)(Curve_RepeatMode >> 0x10);
			}

			set
			{
				// Keeps the low half and ORs the new curve into the high half; for example, curve
				// 2 with repeat mode 1 gives 0x00020001.
				Curve_RepeatMode = (Curve_RepeatMode & 0xffff) | ((ushort)value << 0x10);
			}
		}

		public XAnimationRepeatMode RepeatMode
		{
			get
			{
				return (XAnimationRepeatMode)(ushort)(Curve_RepeatMode & 0xffff);
			}

			set
			{
				Curve_RepeatMode &= (int)~0xffff;
				Curve_RepeatMode |= (ushort)value;
			}
		}

		public int Duration
		{
			get
			{
				return _Duration;
			}

			set
			{
				_Duration = value;
			}
		}

		public long StartTimestamp
		{
			get
			{
				return _StartTimestamp;
			}
		}

		public long EndTimestamp
		{
			get
			{
				// Converts Duration from milliseconds to Stopwatch ticks. With a Frequency of
				// 10,000,000 and a Duration of 500, this adds 5,000,000 ticks.
				return _StartTimestamp + ((Duration * Stopwatch.Frequency) / 1000);
			}
		}

		public TimeSpan ElapsedTime
		{
			get
			{
				return TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - _StartTimestamp) / (double)Stopwatch.Frequency);
			}
		}

		public double GetIteration()
		{
			return this.GetIterationForTimestamp(Stopwatch.GetTimestamp());
		}

		public double GetIterationForTimestamp(long timestamp)
		{
			// Elapsed seconds times iterations per second, so 1.5 s elapsed with Duration 1000
			// gives 1.5. Math.Max treats a zero or negative duration as 1 ms, which avoids
			// dividing by zero.
			return (timestamp - _StartTimestamp) / (double)Stopwatch.Frequency * (1000.0 / Math.Max(Duration, 1));
		}

		public double GetValue()
		{
			return this.GetValueForTimestamp(Stopwatch.GetTimestamp());
		}

		public double GetValueForTimestamp(long timestamp)
		{
			double value = (timestamp - _StartTimestamp) / (double)Stopwatch.Frequency * (1000.0 / Math.Max(Duration, 1));

			switch (RepeatMode)
			{
				case XAnimationRepeatMode.None:
					{
						// None clamps the value and returns early; every curve below maps 0 to 0
						// and 1 to 1 anyway.
						if (value <= 0) return 0;
						if (value >= 1) return 1.0;
						break;
					}
				case XAnimationRepeatMode.Restart:
					{
						// Restart keeps only the fractional part, so 2.3 becomes 0.3.
						value -= Math.Truncate(value);
						break;
					}
				case XAnimationRepeatMode.Reverse:
					{
						double truncatedValue = Math.Truncate(value);
						// Even iterations run forward and odd ones run backward: 2.3 gives 0.3,
						// while 1.3 gives 1 - 0.3 = 0.7.
						value = ((truncatedValue % 2 == 0) ? value - truncatedValue : 1 - (value - truncatedValue));
						break;
					}
			}

			// Curves without a case here leave the value unchanged.
			switch (Curve)
			{
				case XAnimationCurve.Decelerate:
					{
						// sin function, range 0..1 mapped to values 0..pi/2
						value = Math.Sin(value * Math.PI / 2);
						break;
					}
				case XAnimationCurve.Accelerate:
					{
						// Mirror of Decelerate, slow at the start: 0.5 gives 1 - sin(pi/4) ≈
						// 0.293.
						value = 1 - Math.Sin((1 - value) * Math.PI / 2);
						break;
					}
				case XAnimationCurve.AccelerateToMidpoint:
					{
						// Sine over -pi/2..pi/2, rescaled to 0..1, is slow at both ends; 0.5 maps
						// to 0.5.
						value = (Math.Sin((value - 0.5) * Math.PI) + 1) / 2;
						break;
					}
			}

			return value;
		}

		public void SetStartTime()
		{
			_StartTimestamp = Stopwatch.GetTimestamp();
		}

		public void SetStartTime(long startTimestamp)
		{
			_StartTimestamp = startTimestamp;
		}

		public void SetStartTimeForIteration(double iteration)
		{
			long duration = this.EndTimestamp - this.StartTimestamp;
			// Sets the start back so that now lies `iteration` durations after it. With a duration
			// of 1,000,000 ticks, iteration 0.25 puts the start 250,000 ticks ago.
			this.SetStartTime(Stopwatch.GetTimestamp() - (long)(duration * iteration));
		}

		public void Flip()
		{
			// Mirrors the position within the current iteration, so 2.3 becomes 2.7. Swapping
			// Accelerate and Decelerate keeps 1 minus the new value equal to the old value,
			// because Accelerate(1 - x) = 1 - Decelerate(x); XEventLoopAnimation relies on this
			// when it reverses.
			double loopingValue = GetIteration();

			if (Curve == XAnimationCurve.Accelerate)
			{
				Curve = XAnimationCurve.Decelerate;
			}
			else if (Curve == XAnimationCurve.Decelerate)
			{
				Curve = XAnimationCurve.Accelerate;
			}

			double difference = Math.Truncate(loopingValue);
			double targetIteration = difference + (1 - (loopingValue - difference));
			SetStartTimeForIteration(targetIteration);
		}

	}
}
