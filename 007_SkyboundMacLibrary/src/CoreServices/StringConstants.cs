using System;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary.CoreServices
{
	/// <summary>
	/// Reads the constants, such as CFString keys, that framework bundles export.
	/// </summary>
	public static class StringConstants
	{
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFBundleGetBundleWithIdentifier")]
		static extern IntPtr CFBundleGetBundleWithIdentifier(IntPtr bundleID);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFBundleGetDataPointerForName")]
		static extern IntPtr CFBundleGetDataPointerForName(IntPtr bundle, IntPtr symbolName);

		/// <summary>
		/// Returns the value stored in an exported symbol of a loaded bundle, or zero when the bundle
		/// or the symbol is not found. The value belongs to the bundle and must never be released.
		/// </summary>
		/// <param name="bundleIdentifier">For example "com.apple.CoreFoundation".</param>
		/// <param name="symbolName">For example "kCFBooleanTrue".</param>
		public static IntPtr GetIntPtr(string bundleIdentifier, string symbolName)
		{
			var bundle = CFBundleGetBundleWithIdentifier(CFStringRef.Constant(bundleIdentifier));
			var symbol = (bundle == IntPtr.Zero) ? IntPtr.Zero : CFBundleGetDataPointerForName(bundle, CFStringRef.Constant(symbolName));
			return (symbol == IntPtr.Zero) ? IntPtr.Zero : Marshal.ReadIntPtr(symbol);
		}
	}
}
