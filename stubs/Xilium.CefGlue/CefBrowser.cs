// Stand-in of the Xilium.CefGlue binding (the Chrome engine's .NET binding). The native engine is
// not rebuilt: this holds only the members that Skybound.XBrowse.Chrome calls, with plain bodies.
using System;

namespace Xilium.CefGlue
{
	public struct CefRectangle
	{
		public int X;
		public int Y;
		public int Width;
		public int Height;
	}

	public sealed class CefWindowInfo
	{
		public static CefWindowInfo Create() { return new CefWindowInfo(); }

		public void SetAsChild(IntPtr parentHandle, CefRectangle rect) { }
	}

	public sealed class CefBrowserSettings
	{
	}

	public sealed class CefPopupFeatures
	{
	}

	public enum CefWindowOpenDisposition
	{
		Unknown,
	}

	public enum CefTransitionType
	{
		Link,
	}

	public sealed class CefBrowserHost : IDisposable
	{
		/// <summary>
		/// No browser is made here, so no life-span handler hears of one; CefGlue starts a browser
		/// for the client.
		/// </summary>
		public static void CreateBrowser(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings settings, string url) { }

		public void CloseBrowser(bool force) { }

		public void SetFocus(bool focus) { }

		public IntPtr GetWindowHandle() { return IntPtr.Zero; }

		public void Dispose() { }
	}

	public sealed class CefBrowser : IDisposable
	{
		public int Identifier { get; set; }

		public bool IsDisposed { get; set; }

		/// <summary>
		/// Returns null, where CefGlue returns the browser's host.
		/// </summary>
		public CefBrowserHost GetHost() { return null; }

		public CefFrame GetMainFrame() { return null; }

		public CefFrame GetFocusedFrame() { return null; }

		public CefFrame GetFrame(long identifier) { return null; }

		public void GoBack() { }

		public void GoForward() { }

		public void ReloadIgnoreCache() { }

		public void StopLoad() { }

		public void Dispose() { }
	}

	public sealed class CefFrame
	{
		public CefBrowser Browser { get; set; }

		public long Identifier { get; set; }

		public string Url { get; set; }

		public bool IsMain { get; set; }

		public bool IsDisposed { get; set; }

		public void ExecuteJavaScript(string code, string url, int line) { }

		public void LoadUrl(string url) { }

		public void LoadString(string content, string url) { }

		public void Cut() { }

		public void Copy() { }

		public void Paste() { }

		public void SelectAll() { }

		public void Undo() { }

		public void Redo() { }
	}
}
