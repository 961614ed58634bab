using System;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Called from a run loop source when the user answers a CFUserNotification; responseFlags
	/// holds the button pressed and the check box and pop-up states.
	/// </summary>
	public delegate void CFUserNotificationCallBack(IntPtr userNotification, IntPtr responseFlags);
}
