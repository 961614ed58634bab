using System;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary.Quartz
{
	/// <summary>
	/// The changes that a display reconfiguration reports.
	/// </summary>
	[Flags]
	public enum CGDisplayChangeSummaryFlags : uint
	{
		SetMode = 1 << 3,
	}

	/// <summary>
	/// Event data for a display reconfiguration.
	/// </summary>
	public class CGDisplayReconfigurationEventArgs : EventArgs
	{
		public CGDisplayReconfigurationEventArgs(CGDisplayChangeSummaryFlags changeSummaryFlags)
		{
			ChangeSummaryFlags = changeSummaryFlags;
		}

		/// <summary>
		/// Gets what changed.
		/// </summary>
		public CGDisplayChangeSummaryFlags ChangeSummaryFlags { get; private set; }
	}

	/// <summary>
	/// Provides the notifications of the Quartz display services.
	/// </summary>
	public static class CGDisplay
	{
		delegate void ReconfigurationCallBack(UInt32 display, CGDisplayChangeSummaryFlags flags, IntPtr userInfo);

		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGDisplayRegisterReconfigurationCallback")]
		static extern Int32 CGDisplayRegisterReconfigurationCallback(ReconfigurationCallBack callback, IntPtr userInfo);

		/// <summary>
		/// Held in a field so the callback is never collected while native code can call it; it is
		/// registered with the first handler.
		/// </summary>
		static ReconfigurationCallBack CallBackInstance;

		static EventHandler<CGDisplayReconfigurationEventArgs> ReconfigurationHandlers;

		/// <summary>
		/// Occurs, once before and once after, when a display is reconfigured.
		/// </summary>
		public static event EventHandler<CGDisplayReconfigurationEventArgs> Reconfiguration
		{
			add
			{
				if (CallBackInstance == null)
				{
					CGDisplayRegisterReconfigurationCallback(CallBackInstance = CGDisplay_CallBack, IntPtr.Zero);
				}
				ReconfigurationHandlers += value;
			}
			remove { ReconfigurationHandlers -= value; }
		}

		static void CGDisplay_CallBack(UInt32 display, CGDisplayChangeSummaryFlags flags, IntPtr userInfo)
		{
			var handlers = ReconfigurationHandlers;
			if (handlers != null)
			{
				handlers(null, new CGDisplayReconfigurationEventArgs(flags));
			}
		}
	}
}
