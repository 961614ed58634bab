/*
 * Connects the framework's event loop to AppKit. Register installs a MacEventLoop as the
 * process-wide loop. EnterEventLoop starts the Cocoa application, and DoEventLoop drains pending
 * events on demand. ScheduleCallback wraps each request in a CoreFoundation timer on the main run
 * loop, so callbacks fire only while that loop runs in the default mode.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

using AppKit;
using Foundation;

using Skybound.MacLibrary;

namespace Skybound.XApp.Mac
{
	internal sealed class MacEventLoop : XEventLoop
	{
		#region Static Methods

		/// <summary>
		/// The first registered loop wins; later calls leave an existing XEventLoop.Current in
		/// place.
		/// </summary>
		public static void Register()
		{
			if (XEventLoop.Current == null)
				XEventLoop.Current = new MacEventLoop();
		}

		#endregion

		#region Methods

		protected override void EnterEventLoop(Action onEntered)
		{
			// The handler is attached before NSApplication.Main, which runs the application loop,
			// so onEntered runs once launching has finished.
			NSApplication.SharedApplication.DidFinishLaunching += (s, e) => onEntered();
			NSApplication.Main(new string[0]);
		}

		public override void DoEventLoop()
		{
			NSEvent nsEvent = null;

			// DistantPast makes NextEvent return immediately instead of waiting, so the loop
			// dispatches only events already queued and stops at the first null; only the masked
			// event kinds are pulled.
			do
			{
				nsEvent = NSApplication.SharedApplication.NextEvent(
					NSEventMask.MouseMoved | NSEventMask.KeyDown | NSEventMask.KeyUp | NSEventMask.AppKitDefined | NSEventMask.SystemDefined | NSEventMask.ApplicationDefined,
					NSDate.DistantPast, (string)NSRunLoop.NSDefaultRunLoopMode, true);

				if (nsEvent != null)
				{
					NSApplication.SharedApplication.SendEvent(nsEvent);
				}
			} while (nsEvent != null);
			// One pass of the run loop in the default mode lets due timers, including those from
			// ScheduleCallback, fire.
			NSRunLoop.Current.LimitDateForMode(NSRunLoop.NSDefaultRunLoopMode);
		}

		public override void QuitEventLoop()
		{
			NSApplication.SharedApplication.Stop(NSApplication.SharedApplication);
		}

		public override IXEventLoopCallback ScheduleCallback(Action callback, int intervalInMilliseconds, bool autoRepeat)
		{
			Require.NotNull(callback, "callback");

			// The interval is clamped to at least one millisecond; for example, 0 or -5 becomes 1.
			if (intervalInMilliseconds < 1)
				intervalInMilliseconds = 1;

			return new CocoaEventLoopCallback(callback, intervalInMilliseconds, autoRepeat);
		}

		#endregion

		class CocoaEventLoopCallback : IXEventLoopCallback
		{
			CFRunLoopTimerRef TimerRef;
			Action Action;
			bool AutoRepeat;

			public CocoaEventLoopCallback(Action callback, int intervalInMilliseconds, bool autoRepeat)
			{
				// The first fire is one interval from now. The repeat interval is in seconds (250
				// ms gives 0.25), and 0 marks a one-shot timer.
				this.TimerRef = CFRunLoopTimerRef.Create(DateTime.UtcNow.AddMilliseconds(intervalInMilliseconds),
					autoRepeat ? ((double)intervalInMilliseconds / 1000) : 0,
					RunLoopCallBack);
				CFRunLoopRef.Main.AddTimer(TimerRef, NSRunLoop.NSDefaultRunLoopMode.ToString());
				this.Action = callback;
				this.AutoRepeat = autoRepeat;
			}

			private void RunLoopCallBack(CFRunLoopTimerRef timer, IntPtr info)
			{
				try
				{
					// The finally releases a one-shot timer even when the action throws, and the
					// outer catch reports the exception through the current loop.
					try
					{
						if (this.Action != null)
							this.Action();
					}
					finally
					{
						if (!AutoRepeat)
						{
							TimerRef.Dispose();
							this.Action = null;
						}
					}
				}
				catch(Exception ex)
				{
					XEventLoop.Current.RaiseUnhandledException(new XExceptionEventArgs(ex, false));
				}
			}


			public void Reset()
			{
				// Moves the next fire to one interval from the current time.
				if (this.TimerRef != IntPtr.Zero)
					this.TimerRef.NextFireDate = (CFAbsoluteTime)((double)(CFAbsoluteTime)DateTime.Now + (double)this.TimerRef.Interval);
			}

			public void Cancel()
			{
				if (this.TimerRef != IntPtr.Zero)
				{
					this.TimerRef.Invalidate();
					this.TimerRef.Dispose();
				}
				
				// Clearing Action makes any later firing a no-op.
				this.Action = null;
			}

		}
	}
}
