// Stand-in of the Xilium.CefGlue binding (the Chrome engine's .NET binding). The native engine is
// not rebuilt: this holds only the members that Skybound.XBrowse.Chrome overrides, with plain bodies.

namespace Xilium.CefGlue
{
	/// <summary>
	/// Nothing in this stub calls these handler getters or the handler methods below; in CefGlue
	/// the engine calls them through the client.
	/// </summary>
	public abstract class CefClient
	{
		protected virtual CefLifeSpanHandler GetLifeSpanHandler() { return null; }

		protected virtual CefDisplayHandler GetDisplayHandler() { return null; }

		protected virtual CefLoadHandler GetLoadHandler() { return null; }

		protected virtual CefRequestHandler GetRequestHandler() { return null; }
	}

	public abstract class CefLifeSpanHandler
	{
		protected virtual void OnAfterCreated(CefBrowser browser) { }

		protected virtual bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName, CefWindowOpenDisposition targetDisposition, bool userGesture, CefPopupFeatures popupFeatures, CefWindowInfo windowInfo, ref CefClient client, CefBrowserSettings settings, ref bool noJavascriptAccess) { return false; }

		protected virtual bool DoClose(CefBrowser browser) { return false; }
	}

	public abstract class CefDisplayHandler
	{
		protected virtual void OnTitleChange(CefBrowser browser, string title) { }

		protected virtual void OnAddressChange(CefBrowser browser, CefFrame frame, string url) { }

		protected virtual void OnStatusMessage(CefBrowser browser, string value) { }

		protected virtual bool OnConsoleMessage(CefBrowser browser, CefLogSeverity level, string message, string source, int line) { return false; }
	}

	public abstract class CefLoadHandler
	{
		protected virtual void OnLoadStart(CefBrowser browser, CefFrame frame, CefTransitionType transitionType) { }

		protected virtual void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward) { }

		protected virtual void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode) { }
	}

	public abstract class CefRequestHandler
	{
		protected virtual bool GetAuthCredentials(CefBrowser browser, CefFrame frame, bool isProxy, string host, int port, string realm, string scheme, CefAuthCallback callback) { return false; }

		protected virtual bool OnBeforeBrowse(CefBrowser browser, CefFrame frame, CefRequest request, bool userGesture, bool isRedirect) { return false; }
	}

	public sealed class CefAuthCallback
	{
		/// <summary>
		/// Both do nothing here, where CefGlue hands the answer to the waiting request.
		/// </summary>
		public void Continue(string username, string password) { }

		public void Cancel() { }
	}
}
