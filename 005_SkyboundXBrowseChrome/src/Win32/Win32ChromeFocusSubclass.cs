/*
 * Subclasses the first child window of the Chrome window with a comctl32 subclass procedure. Focus
 * gain and loss messages are also sent to the browser parent window. Wheel messages go to another
 * window of this process that is under the cursor. Dispose removes the subclass using the same
 * procedure and identifier that were used to install it.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Chrome.Win32 {
	internal class Win32ChromeFocusSubclass : IDisposable {

		private readonly IntPtr BrowserParentWindowHandle;
		private readonly IntPtr ChromeWindowHandle;

		/// <summary>
		/// Holds the delegate given to native code so it stays alive while installed and so
		/// RemoveWindowSubclass can match it; null once removed.
		/// </summary>
		private SUBCLASSPROC SubclassProc;

		public Win32ChromeFocusSubclass(IntPtr browserParentWindowHandle, IntPtr chromeWindowHandle) {
			this.BrowserParentWindowHandle = browserParentWindowHandle;
			// The subclass is placed on the first child returned by GW_CHILD, not on the handle
			// passed in.
			this.ChromeWindowHandle = GetWindow(chromeWindowHandle, GW_CHILD);
			// The parent handle also serves as the subclass identifier, so Dispose must pass the
			// same value.
			SetWindowSubclass(ChromeWindowHandle, SubclassProc = WndProc, BrowserParentWindowHandle, IntPtr.Zero);
		}

		public void Dispose() {
			// The null check makes a second Dispose do nothing.
			if (SubclassProc != null) {
				RemoveWindowSubclass(ChromeWindowHandle, SubclassProc, BrowserParentWindowHandle);
				SubclassProc = null;
			}
		}

		IntPtr WndProc(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData) {
			// After being forwarded, focus messages still go on to the default procedure below.
			if (uMsg == WM_SETFOCUS || uMsg == WM_KILLFOCUS) {
				// Forward focus change events to the real browser window.
				SendMessage(BrowserParentWindowHandle, uMsg, wParam, lParam);
			}
			else if (uMsg == WM_MOUSEWHEEL || uMsg == WM_MOUSEHWHEEL) {
				// Forward mouse wheel messages to the window under the cursor when it belongs to this process.
				var point = new POINT { X = unchecked((short)((int)lParam.ToInt64() & 0xFFFF)), Y = unchecked((short)((int)lParam.ToInt64() >> 16)) };
				// lParam holds signed 16-bit screen coordinates; for lParam 0xFFF60064 the point
				// is X 100, Y -10.
				var mouseOver = WindowFromPoint(point);
				// Skipped when the cursor is over this window itself, or while any window has
				// mouse capture.
				if (hWnd != mouseOver && GetCapture() == IntPtr.Zero) {
					int processId = 0;
					GetWindowThreadProcessId(mouseOver, out processId);
					if (processId == GetCurrentProcessId()) {
						// The message is posted rather than sent, and returning zero keeps it from
						// reaching this window's default handling.
						PostMessage(mouseOver, uMsg, wParam, lParam);
						return IntPtr.Zero;
					}
				}
			}
			return DefSubclassProc(hWnd, uMsg, wParam, lParam);
		}

		[DllImport("user32")]
		private static extern IntPtr GetWindow(IntPtr hWnd, int uCmd);

		[DllImport("comctl32")]
		private static extern bool SetWindowSubclass(IntPtr hWnd, SUBCLASSPROC pfnSubclass, IntPtr uIdSubclass, IntPtr dwRefData);

		[DllImport("comctl32")]
		private static extern bool RemoveWindowSubclass(IntPtr hWnd, SUBCLASSPROC pfnSubclass, IntPtr uIdSubclass);

		[DllImport("user32")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32")]
		private static extern IntPtr PostMessage(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam);

		[DllImport("comctl32")]
		private static extern IntPtr DefSubclassProc(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32")]
		private static extern IntPtr WindowFromPoint(POINT point);

		[DllImport("user32")]
		private static extern IntPtr GetCapture();

		[DllImport("user32")]
		private static extern int GetWindowThreadProcessId(IntPtr hwnd, out int processId);

		[DllImport("kernel32")]
		private static extern int GetCurrentProcessId();


		[StructLayout(LayoutKind.Sequential)]
		private struct POINT {
			public int X;
			public int Y;
		}

		private delegate IntPtr SUBCLASSPROC(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData);


		private const int GW_CHILD = 5;

		private const int WM_MOUSEWHEEL = 0x020A;
		private const int WM_MOUSEHWHEEL = 0x020E;
		private const int WM_SETFOCUS = 0x0007;
		private const int WM_KILLFOCUS = 0x0008;
	}
}
