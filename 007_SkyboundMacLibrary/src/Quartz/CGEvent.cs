using System;
using System.Runtime.InteropServices;
using CoreGraphics;

namespace Skybound.MacLibrary.Quartz
{
	/// <summary>
	/// The kinds of Quartz events.
	/// </summary>
	public enum CGEventType : uint
	{
		MouseMoved = 5,
	}

	/// <summary>
	/// The mouse buttons of a Quartz mouse event.
	/// </summary>
	public enum CGMouseButton : uint
	{
		Left = 0,
	}

	/// <summary>
	/// The places where a Quartz event can be posted.
	/// </summary>
	public enum CGEventTapLocation : uint
	{
		HID = 0,
		CGHIDEventTap = HID,
	}

	/// <summary>
	/// The event states that an event source can report.
	/// </summary>
	public enum CGEventSourceStateID : int
	{
		CombinedSessionState = 0,
	}

	/// <summary>
	/// The modifier key flags of a Quartz event.
	/// </summary>
	[Flags]
	public enum CGEventFlags : ulong
	{
		CGEventFlagAlternate = 0x00080000,
	}

	/// <summary>
	/// Represents a CGEventSourceRef.
	/// </summary>
	public sealed class CGEventSource : CFTypeRef
	{
		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGEventSourceFlagsState")]
		static extern CGEventFlags CGEventSourceFlagsState(CGEventSourceStateID stateID);

		CGEventSource()
		{
		}

		/// <summary>
		/// Returns the modifier flags that are down now in the given event state.
		/// </summary>
		public static CGEventFlags GetFlagsState(CGEventSourceStateID stateID)
		{
			return CGEventSourceFlagsState(stateID);
		}
	}

	/// <summary>
	/// Represents a CGEventRef, an event that can be posted into the system's event stream.
	/// </summary>
	public class CGEvent : CFTypeRef
	{
		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGEventCreateMouseEvent")]
		static extern IntPtr CGEventCreateMouseEvent(IntPtr source, CGEventType mouseType, CGPoint mouseCursorPosition, CGMouseButton mouseButton);

		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGEventPost")]
		static extern void CGEventPost(CGEventTapLocation tap, HandleRef cgEventRef);

		/// <summary>
		/// Creates a mouse event at a location in top-left based screen coordinates.
		/// </summary>
		/// <param name="source">The event source, or null for none.</param>
		public CGEvent(CGEventSource source, CGEventType mouseType, CGPoint mouseCursorPosition, CGMouseButton mouseButton)
		{
			AssignPointer(CGEventCreateMouseEvent(source, mouseType, mouseCursorPosition, mouseButton), false);
		}

		/// <summary>
		/// Posts the event at the given place in the event stream.
		/// </summary>
		public void Post(CGEventTapLocation tap)
		{
			CGEventPost(tap, this);
		}
	}
}
