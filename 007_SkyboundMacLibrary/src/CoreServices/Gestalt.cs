using System;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary.CoreServices
{
	/// <summary>
	/// Reads system information through the Gestalt Manager.
	/// </summary>
	public static class Gestalt
	{
		/// <summary>
		/// Returns 0 and sets response on success; selectors are four-character codes.
		/// </summary>
		[DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices", EntryPoint = "Gestalt")]
		static extern Int16 GestaltNative(UInt32 selector, out Int32 response);

		const UInt32 gestaltSystemVersionMajor = 0x73797331; // 'sys1'
		const UInt32 gestaltSystemVersionMinor = 0x73797332; // 'sys2'
		const UInt32 gestaltSystemVersionBugFix = 0x73797333; // 'sys3'

		/// <summary>
		/// Gets the version of the operating system, for example 10.9.5.0. The revision is 0, so
		/// the version compares equal to one given with four parts.
		/// </summary>
		public static Version SystemVersion
		{
			get { return new Version(Get(gestaltSystemVersionMajor), Get(gestaltSystemVersionMinor), Get(gestaltSystemVersionBugFix), 0); }
		}

		static Int32 Get(UInt32 selector)
		{
			Int32 response;
			return (GestaltNative(selector, out response) == 0) ? response : 0;
		}
	}
}
