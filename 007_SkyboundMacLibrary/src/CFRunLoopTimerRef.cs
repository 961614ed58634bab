using System;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Called when a run loop timer fires.
	/// </summary>
	public delegate void CFRunLoopTimerCallBack(CFRunLoopTimerRef timer, IntPtr info);

	/// <summary>
	/// A structure for working with CFRunLoopTimer. The managed callback of each timer is kept in
	/// the InstanceCache under the timer's address until the timer is disposed.
	/// </summary>
	public struct CFRunLoopTimerRef : IDisposable
	{
		#region P/Invoke
		delegate void NativeCallBack(IntPtr timer, IntPtr info);

		/// <summary>
		/// One static callback serves every timer, so native code can never call a collected
		/// delegate.
		/// </summary>
		static readonly NativeCallBack CallBackInstance = RunLoopTimer_CallBack;

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRunLoopTimerCreate")]
		static extern IntPtr CFRunLoopTimerCreate(IntPtr allocator, CFAbsoluteTime fireDate, Double interval, IntPtr flags, IntPtr order, NativeCallBack callout, IntPtr context);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRunLoopTimerSetNextFireDate")]
		static extern void CFRunLoopTimerSetNextFireDate(IntPtr timer, CFAbsoluteTime fireDate);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRunLoopTimerGetInterval")]
		static extern Double CFRunLoopTimerGetInterval(IntPtr timer);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRunLoopTimerInvalidate")]
		static extern void CFRunLoopTimerInvalidate(IntPtr timer);
		#endregion

		/// <summary>
		/// Gets the address of the CF object.
		/// </summary>
		public IntPtr Pointer { get; private set; }

		public static implicit operator CFRunLoopTimerRef(IntPtr ptr)
		{
			return new CFRunLoopTimerRef { Pointer = ptr };
		}

		public static implicit operator IntPtr(CFRunLoopTimerRef cfRef)
		{
			return cfRef.Pointer;
		}

		/// <summary>
		/// Creates a timer that first fires at fireDate and then every interval seconds; an
		/// interval of 0 fires once.
		/// </summary>
		public static CFRunLoopTimerRef Create(DateTime fireDate, Double interval, CFRunLoopTimerCallBack callBack)
		{
			CFRunLoopTimerRef timer = CFRunLoopTimerCreate(IntPtr.Zero, (CFAbsoluteTime)fireDate, interval, IntPtr.Zero, IntPtr.Zero, CallBackInstance, IntPtr.Zero);
			if (timer.Pointer != IntPtr.Zero)
			{
				InstanceCache.SetGCHandle(timer.Pointer, callBack, GCHandleType.Normal);
			}
			return timer;
		}

		static void RunLoopTimer_CallBack(IntPtr timer, IntPtr info)
		{
			var callBack = InstanceCache.Find(timer) as CFRunLoopTimerCallBack;
			if (callBack != null)
			{
				callBack(timer, info);
			}
		}

		/// <summary>
		/// Sets the next time the timer fires.
		/// </summary>
		public CFAbsoluteTime NextFireDate
		{
			set { CFRunLoopTimerSetNextFireDate(Pointer, value); }
		}

		/// <summary>
		/// Gets the repeat interval in seconds, or 0 for a timer that fires once.
		/// </summary>
		public Double Interval
		{
			get { return CFRunLoopTimerGetInterval(Pointer); }
		}

		/// <summary>
		/// Stops the timer for good and removes it from every run loop.
		/// </summary>
		public void Invalidate()
		{
			if (Pointer != IntPtr.Zero)
			{
				CFRunLoopTimerInvalidate(Pointer);
			}
		}

		/// <summary>
		/// Forgets the callback and releases the reference to the CF object.
		/// </summary>
		public void Dispose()
		{
			if (Pointer != IntPtr.Zero)
			{
				InstanceCache.FreeGCHandle(Pointer);
				CFType.Release(Pointer);
			}
			Pointer = IntPtr.Zero;
		}
	}
}
