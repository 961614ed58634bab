/*
 * Installs a local AppKit monitor for mouse buttons, drags, moves, scroll wheel and modifier-flag
 * changes, and forwards each event to an IXMouseEventProcessor. A true result from the processor
 * makes the monitor return null, which swallows the event; false lets AppKit dispatch it normally.
 * The last modifier mask seen is kept, so the processor hears about flag changes once, whatever
 * event carries them. Disposing the component removes the monitor.
 */
using System;

using AppKit;
using CoreGraphics;
using System.Runtime.InteropServices;


namespace Skybound.XApp.Mac
{
	internal class MacMouseEventMonitor : System.ComponentModel.Component
	{
		#region Fields

		private readonly IXMouseEventProcessor EventProcessor;
		private Foundation.NSObject EventMonitor;
		/// <summary>
		/// Kept alongside EventMonitor for the monitor's lifetime and cleared with it in Dispose.
		/// </summary>
		private LocalEventHandler LocalEventHandlerMethod;
		/// <summary>
		/// Field ids passed to CGEventGetDoubleValueField; axis 1 supplies the wheel's Y delta and
		/// axis 2 its X delta.
		/// </summary>
		private const int ScrollWheelEventPointDeltaAxis1 = 96;
		private const int ScrollWheelEventPointDeltaAxis2 = 97;

		/// <summary>
		/// Starts with no flags, so the first event carrying any modifier counts as a change.
		/// </summary>
		private NSEventModifierMask CurrentModifierMask;

		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGEventGetLocation")]
		static extern CGPoint CGEventGetLocation(IntPtr CGEventRef);

		[DllImport ("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGEventGetDoubleValueField")]
		static extern double CGEventGetDoubleValueField (IntPtr CGEventRef, int field);

		#endregion

		#region Constructors

		public MacMouseEventMonitor(IXMouseEventProcessor eventProcessor)
		{
			Require.NotNull(eventProcessor, "eventProcessor");

			this.EventProcessor = eventProcessor;
			this.EventMonitor = NSEvent.AddLocalMonitorForEventsMatchingMask(
				NSEventMask.LeftMouseDown | NSEventMask.LeftMouseUp | NSEventMask.LeftMouseDragged |
				NSEventMask.RightMouseDown | NSEventMask.RightMouseUp | NSEventMask.RightMouseDragged |
				NSEventMask.OtherMouseDown | NSEventMask.OtherMouseUp | NSEventMask.OtherMouseDragged |
				NSEventMask.MouseMoved | NSEventMask.ScrollWheel | NSEventMask.FlagsChanged,
				LocalEventHandlerMethod = new LocalEventHandler(this.LocalMonitorCallback));
		}

		#endregion

		#region Methods

		/// <summary>
		/// The null check makes repeated Dispose calls harmless, because the monitor is removed
		/// only once.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				if (this.EventMonitor != null)
				{
					NSEvent.RemoveMonitor(this.EventMonitor);
					this.EventMonitor = null;
					this.LocalEventHandlerMethod = null;
				}
			}
		}

		private NSEvent LocalMonitorCallback(NSEvent e)
		{
			// Returning null consumes the event; returning it unchanged passes it on.
			if (ProcessEvent(e))
				return null;
			else
				return e;
		}

		private bool ProcessEvent(NSEvent e)
		{
			var pos = CGEventGetLocation(e.CGEvent);
			// The location is truncated toward zero, so 10.9 becomes 10.
			var point = new Point32((int)pos.X, (int)pos.Y);
			var modifiers = e.ModifierFlags;

			// Handle flags changes separately
			if (CurrentModifierMask != modifiers)
			{
				// The mask is updated before the processor sees it. A handled change consumes only
				// a pure FlagsChanged event; a mouse event that also changed flags still falls
				// through to the switch.
				if (EventProcessor.ProcessFlagsChanged((CurrentModifierMask = modifiers).ToKeyModifiers()))
				{
					if (e.Type == NSEventType.FlagsChanged)
						return true;
				}
			}

			switch (e.Type)
			{
				// Left mouse events
				case NSEventType.LeftMouseDown:
					return EventProcessor.ProcessMouseDown(point, XMouseButtons.Left);
				case NSEventType.LeftMouseUp:
					return EventProcessor.ProcessMouseUp(point, XMouseButtons.Left);
				case NSEventType.LeftMouseDragged:
					return EventProcessor.ProcessMouseMove(point, XMouseButtons.Left);

				// Right mouse events
				case NSEventType.RightMouseDown:
					return EventProcessor.ProcessMouseDown(point, XMouseButtons.Right);
				case NSEventType.RightMouseUp:
					return EventProcessor.ProcessMouseUp(point, XMouseButtons.Right);
				case NSEventType.RightMouseDragged:
					return EventProcessor.ProcessMouseMove(point, XMouseButtons.Right);

				// Other mouse events
				case NSEventType.OtherMouseDown:
					// Every non-left, non-right button is reported as Middle.
					return EventProcessor.ProcessMouseDown(point, XMouseButtons.Middle);
				case NSEventType.OtherMouseUp:
					return EventProcessor.ProcessMouseUp(point, XMouseButtons.Middle);
				case NSEventType.OtherMouseDragged:
					return EventProcessor.ProcessMouseMove(point, XMouseButtons.Middle);

				// Mouse move / wheel
				case NSEventType.MouseMoved:
					return EventProcessor.ProcessMouseMove(point, XMouseButtons.None);
				case NSEventType.ScrollWheel:
					// Each delta is doubled and truncated; for example, 1.6 becomes 3.2 and then
					// 3.
					return EventProcessor.ProcessMouseWheel(point, new Point32(
						(int)(CGEventGetDoubleValueField (e.CGEvent, ScrollWheelEventPointDeltaAxis2) * 2),
						(int)(CGEventGetDoubleValueField (e.CGEvent, ScrollWheelEventPointDeltaAxis1) * 2)));
			}

			// Unlisted types, including unhandled FlagsChanged events, are left for AppKit.
			return false;
		}
	
		#endregion
	}
}
