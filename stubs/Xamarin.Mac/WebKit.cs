// Stand-in of the macOS host API (Xamarin.Mac) for building off the Mac: only the members that
// the project's code uses, with plain bodies. It is not a working macOS.
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit
{
	public delegate CGRect WebViewGetRectangle(WebView sender);

	public delegate bool WebViewGetBool(WebView sender);

	public delegate bool WebViewConfirmationPanel(WebView sender, string withMessage, WebFrame initiatedByFrame);

	public delegate string WebViewPromptPanel(WebView sender, string prompt, string defaultText, WebFrame initiatedByFrame);

	public delegate NSMenuItem[] WebViewGetContextMenuItems(WebView sender, NSDictionary forElement, NSMenuItem[] defaultMenuItems);

	public class WebFrameEventArgs : EventArgs
	{
		public WebFrame ForFrame { get; set; }
	}

	public class WebFrameErrorEventArgs : EventArgs
	{
		public WebFrame ForFrame { get; set; }
	}

	public class WebFrameTitleEventArgs : EventArgs
	{
		public WebFrame ForFrame { get; set; }
		public string Title { get; set; }
	}

	public class WebFrameScriptFrameEventArgs : EventArgs
	{
		public WebFrame ForFrame { get; set; }
	}

	public class WebViewStatusTextEventArgs : EventArgs
	{
		public string Text { get; set; }
	}

	public class WebViewJavaScriptFrameEventArgs : EventArgs
	{
		public string WithMessage { get; set; }
	}

	public class WebScriptObject : NSObject
	{
		public NSObject EvaluateWebScript(string script) { return null; }
	}

	public class WebDataSource : NSObject
	{
		public NSUrlRequest Request { get; set; }
	}

	public class WebFrame : NSObject
	{
		public WebView WebView { get; set; }
		public WebDataSource DataSource { get; set; }

		public void LoadRequest(NSUrlRequest request) { }
		public void LoadHtmlString(string str, NSUrl baseUrl) { }
		public void StopLoading() { }
		public void Reload() { }
	}

	public class WebPreferences : NSObject
	{
		public bool Autosaves { get; set; }
		public bool PrivateBrowsingEnabled { get; set; }
		public string StandardFontFamily { get; set; }
		public int DefaultFontSize { get; set; }
	}

	public class WebView : NSView
	{
		/// <summary>
		/// Nothing here raises these events, so their handlers never run; WebKit raises them as
		/// pages load.
		/// </summary>
		public event EventHandler<WebFrameEventArgs> StartedProvisionalLoad;
		public event EventHandler<WebFrameErrorEventArgs> FailedProvisionalLoad;
		public event EventHandler<WebFrameEventArgs> FinishedLoad;
		public event EventHandler<WebFrameErrorEventArgs> FailedLoadWithError;
		public event EventHandler<WebFrameTitleEventArgs> ReceivedTitle;
		public event EventHandler<WebFrameScriptFrameEventArgs> ClearedWindowObject;
		public event EventHandler<WebFrameEventArgs> ChangedLocationWithinPage;
		public event EventHandler<WebViewStatusTextEventArgs> UISetStatusText;
		public event EventHandler<WebViewJavaScriptFrameEventArgs> UIRunJavaScriptAlertPanelMessage;

		public WebViewGetRectangle UIGetFrame { get; set; }
		public WebViewConfirmationPanel UIRunJavaScriptConfirmationPanel { get; set; }
		public WebViewPromptPanel UIRunJavaScriptTextInputPanelWithFrame { get; set; }
		public WebViewGetBool UIAreToolbarsVisible { get; set; }
		public WebViewGetContextMenuItems UIGetContextMenuItems { get; set; }

		public WebPreferences Preferences { get; } = new WebPreferences();
		public string MainFrameUrl { get; set; }
		/// <summary>
		/// MainFrame and WindowScriptObject stay null, where WebKit gives a web view its main frame
		/// and script window object.
		/// </summary>
		public WebFrame MainFrame { get; private set; }
		public WebScriptObject WindowScriptObject { get; private set; }

		/// <summary>
		/// Runs no script and returns null, and the navigation calls below report false without
		/// moving.
		/// </summary>
		public string StringByEvaluatingJavaScriptFromString(string script) { return null; }
		public bool CanGoBack() { return false; }
		public bool CanGoForward() { return false; }
		public bool GoBack() { return false; }
		public bool GoForward() { return false; }
		public void Paste(NSObject sender) { }
	}
}
