using System;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary
{
	/// <summary>
	/// Provides the reference counting functions shared by every CF object.
	/// </summary>
	public static class CFType
	{
		/// <summary>
		/// Adds a reference to the CF object and returns the same pointer.
		/// </summary>
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRetain")]
		public static extern IntPtr Retain(IntPtr cfTypeRef);

		/// <summary>
		/// Removes a reference from the CF object, which is freed when none are left.
		/// </summary>
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
		public static extern void Release(IntPtr cfTypeRef);

		/// <summary>
		/// Hands the reference to the release queue, which releases it on its next flush, and
		/// returns the same pointer so it can be passed on inline.
		/// </summary>
		public static IntPtr Autorelease(IntPtr cfTypeRef)
		{
			ReleaseQueue.Enqueue(cfTypeRef, true);
			return cfTypeRef;
		}
	}
}
