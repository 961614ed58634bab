/*
 * Installs a keyboard hook on the calling thread and offers each key event to the root window
 * above the browser parent. The key is sent as the WM_KEYDOWN or WM_KEYUP number with 0xA000 ORed
 * in. A zero reply marks it handled and the hook swallows it; otherwise it goes on down the hook
 * chain. Dispose or the finalizer removes the hook once.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Skybound.XBrowse.Chrome.Win32 {
	sealed class Win32ChromeKeyboardHook : IDisposable {
		#region Platform Interop

		private delegate int HookProc(int nCode, IntPtr wParam, IntPtr lParam);
		private const int WH_KEYBOARD = 2;

		[DllImport("user32", CharSet=CharSet.Unicode)]
		private static extern IntPtr SetWindowsHookEx(int idHook, Delegate lpfn, IntPtr hMod, int dwThreadId);

		[DllImport("user32")]
		private static extern int UnhookWindowsHookEx(IntPtr hhook);

		[DllImport("user32")]
		private static extern int CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("kernel32")]
		private static extern int GetCurrentThreadId();

		[DllImport("user32")]
		private static extern IntPtr SendMessage(IntPtr hwnd, int Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32")]
		private static extern IntPtr GetAncestor(IntPtr hwnd, int gaFlags);
		#endregion

		private readonly IntPtr _BrowserParentWindowHandle;

		public Win32ChromeKeyboardHook(IntPtr browserParentWindowHandle) {
			this._BrowserParentWindowHandle = browserParentWindowHandle;
			InstallKeyboardHook();
		}

		~Win32ChromeKeyboardHook() { Dispose(false); }
		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		/// <summary>
		/// CompareExchange lets only one caller swap HHook to zero and unhook, so Dispose and the
		/// finalizer never both unhook.
		/// </summary>
		private void Dispose(bool disposing) {
			IntPtr previous = HHook;
			if (previous != IntPtr.Zero &&
				Interlocked.CompareExchange(ref HHook, IntPtr.Zero, previous) == previous) {
				UnhookWindowsHookEx(previous);
				HookProcInstance = null;
			}
		}

		public IntPtr BrowserParentWindowHandle { get { return _BrowserParentWindowHandle; } }

		/// <summary>
		/// Keeps the hook delegate referenced while the hook is installed, since native code holds
		/// only its function pointer.
		/// </summary>
		private HookProc HookProcInstance;
		private IntPtr HHook;

		private void InstallKeyboardHook() {
			HookProcInstance = new HookProc(OnHookProc);
			// A zero module handle together with the current thread id makes this hook cover only
			// this thread.
			HHook = SetWindowsHookEx(WH_KEYBOARD, HookProcInstance, /*hMod*/IntPtr.Zero, GetCurrentThreadId());
		}

		private int OnHookProc(int nCode, IntPtr wParam, IntPtr lParam) {
			// Negative codes must be passed on without processing.
			if (nCode < 0) return CallNextHookEx(HHook, nCode, wParam, lParam);

			bool handled = false;
			try {
				handled = ProcessHookProc(nCode, wParam, lParam);
			}
			catch (Exception ex) {
				// Exceptions are handed to Windows Forms' thread exception handling through
				// reflection, so they do not propagate out of the hook callback.
				var appType = Type.GetType("System.Windows.Forms.Application, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
				appType.InvokeMember("OnThreadException", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, target: null, args: new Exception[] { ex });
			}
			// Returning 1 keeps the key from reaching its target window.
			return handled ? 1 : CallNextHookEx(HHook, nCode, wParam, lParam);
		}

		private bool ProcessHookProc(int nCode, IntPtr wParam, IntPtr lParam) {
			const int WM_KEYDOWN = 0x0100;
			const int WM_KEYUP = 0x0101;

			var parentWindow = GetAncestor(BrowserParentWindowHandle, /*GA_ROOT*/2);
			if (parentWindow == IntPtr.Zero) return false;

			// Bit 31 of lParam is the transition state and is clear while the key is being
			// pressed, so a set 0x80000000 bit means key up.
			bool isKeyDown = (lParam.ToInt64() & ~0x7FFFFFFFL) == 0;

			// For example, a key down gives 0xA000 | 0x0100 = 0xA100.
			int msg = 0xA000 | (isKeyDown ? WM_KEYDOWN : WM_KEYUP);
			// A zero reply from the root window counts as handled.
			return SendMessage(parentWindow, msg, wParam, lParam) == IntPtr.Zero;
		}
	}
}
