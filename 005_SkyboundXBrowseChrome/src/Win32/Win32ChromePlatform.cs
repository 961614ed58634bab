/*
 * Small Win32 helpers that size and destroy a window by its handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Chrome.Win32 {
	internal static class Win32ChromePlatform {
		[DllImport("user32")]
		private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);

		[DllImport("user32")]
		public static extern void DestroyWindow(IntPtr windowHandle);

		public static void SetBounds(IntPtr windowHandle, int x, int y, int width, int height) {
			// With flags 0 the window is also moved to the top of the z-order, because
			// SWP_NOZORDER is not given.
			SetWindowPos(windowHandle, IntPtr.Zero, x, y, width, height, 0);
		}
	}
}
