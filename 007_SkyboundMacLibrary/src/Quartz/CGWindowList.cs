using System;
using System.Runtime.InteropServices;
using CoreGraphics;

namespace Skybound.MacLibrary.Quartz
{
	/// <summary>
	/// Which windows a window list image takes in.
	/// </summary>
	public enum CGWindowListOption : uint
	{
		OptionAll = 0,
	}

	/// <summary>
	/// How a window list image is made.
	/// </summary>
	public enum CGWindowImageOption : uint
	{
		Default = 0,
	}

	/// <summary>
	/// Provides the window list images of the Quartz window services.
	/// </summary>
	public static class CGWindowList
	{
		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGWindowListCreateImage")]
		static extern IntPtr CGWindowListCreateImage(CGRect screenBounds, CGWindowListOption listOption, UInt32 windowID, CGWindowImageOption imageOption);

		/// <summary>
		/// Returns an image of the windows within screenBounds, in top-left based screen
		/// coordinates, or null when none can be made.
		/// </summary>
		public static CGImage CreateImage(CGRect screenBounds, CGWindowListOption listOption, UInt32 windowID, CGWindowImageOption imageOption)
		{
			var handle = CGWindowListCreateImage(screenBounds, listOption, windowID, imageOption);
			if (handle == IntPtr.Zero)
			{
				return null;
			}
			// The wrapper adds its own reference, so the one this function was handed is released.
			var image = new CGImage(handle);
			CFType.Release(handle);
			return image;
		}
	}
}
