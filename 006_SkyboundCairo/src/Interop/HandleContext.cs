using System;

namespace Skybound.Interop
{
	/// <summary>
	/// Performs the release of native handles and buffers. The current context releases them at
	/// once, on whichever thread lets them go, including the finalizer thread.
	/// </summary>
	public class HandleContext
	{
		static readonly HandleContext _Current = new HandleContext();

		public static HandleContext Current
		{
			get { return _Current; }
		}

		public virtual void Perform(Action<IntPtr> release, IntPtr handle)
		{
			release(handle);
		}
	}
}
