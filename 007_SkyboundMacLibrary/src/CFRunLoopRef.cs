using System;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// A structure for working with CFRunLoop.
	/// </summary>
	public struct CFRunLoopRef
	{
		#region P/Invoke
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRunLoopGetMain")]
		static extern IntPtr CFRunLoopGetMain();

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRunLoopAddTimer")]
		static extern void CFRunLoopAddTimer(IntPtr cfRunLoopRef, IntPtr cfRunLoopTimerRef, IntPtr mode);
		#endregion

		/// <summary>
		/// Gets the address of the CF object.
		/// </summary>
		public IntPtr Pointer { get; private set; }

		/// <summary>
		/// Gets the run loop of the main thread. It is shared and must never be released.
		/// </summary>
		public static CFRunLoopRef Main
		{
			get { return new CFRunLoopRef { Pointer = CFRunLoopGetMain() }; }
		}

		/// <summary>
		/// Adds a timer to the run loop in the named mode; the run loop holds its own reference to
		/// the timer until the timer is invalidated.
		/// </summary>
		public void AddTimer(CFRunLoopTimerRef timer, String mode)
		{
			CFRunLoopAddTimer(Pointer, timer, CFStringRef.Constant(mode));
		}
	}
}
