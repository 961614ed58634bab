/*
 * Hosts a legacy WebKit WebView as a macOS browser view. It mirrors main-frame load, title, status
 * and history changes into cached fields and reports them by name through NotifyPropertyHandler.
 * After each main-frame load it injects script hooks whose callbacks reach managed code through
 * ScriptAction objects, and it installs a script evaluator once the window has loaded. JavaScript
 * alert, confirm and prompt calls are shown as NSAlert sheets, and on systems whose major version
 * is 14 the static constructor swaps the native cancel and log-in methods of WebKit's
 * authentication panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Foundation;
using WebKit;
using AppKit;
using ObjCRuntime;

namespace Skybound.XBrowse.Safari
{
	public class SafariBrowseView : XBrowseViewBase
	{
		/// <summary>
		/// Wraps a managed delegate as an NSObject that page script can call as a method named call
		/// once it is stored on the window object.
		/// </summary>
		public class ScriptAction : NSObject
		{
			private readonly Action ManagedAction;

			public ScriptAction(Action managedAction)
			{
				this.ManagedAction = managedAction;
			}

			/// <summary>
			/// Legacy WebKit scripting asks this before exposing a selector to JavaScript;
			/// returning false only for call keeps every other selector, including inherited
			/// NSObject ones, hidden from page script.
			/// </summary>
			[Export("isSelectorExcludedFromWebScript:")]
			public static bool IsSelectorExcludedFromWebScript(IntPtr selectorHandle)
			{
				return selectorHandle != Selector.GetHandle("call");
			}

			[Export("call")]
			public void call()
			{
				ManagedAction();
			}
		}

		/// <summary>
		/// Script callbacks are kept in fields so that a managed reference to each ScriptAction
		/// lives as long as the page can still call it.
		/// </summary>
		private WebView _WebView;
		private ScriptAction _WindowLoadCallback;
		private ScriptAction _WindowErrorCallback;

		private string _DocumentTitle;
		private string _Url;
		private string _LoadingUrl;
		private string _StatusText;

		private bool _IsBusy;
		private bool _CanGoBack;
		private bool _CanGoForward;
		private bool _IsLoading;

		/// <summary>
		/// Fixed at construction from the engine's navigator.appVersion string and returned
		/// unchanged by IdentityAsync.
		/// </summary>
		private readonly string _Identity;

		public SafariBrowseView(XBrowseViewCreateParams createParams)
		{
			_WebView = new WebView();

			this._Identity = "Safari_" + _WebView.StringByEvaluatingJavaScriptFromString("window.navigator.appVersion");

			// Each handler hooked here is unhooked in Dispose; keep the two lists in step when
			// adding one.
			_WebView.StartedProvisionalLoad += WebView_StartedProvisionalLoad;
			_WebView.FailedProvisionalLoad += WebView_FailedProvisionalLoad;
			_WebView.FinishedLoad += WebView_FinishedLoad;
			_WebView.FailedLoadWithError += WebView_FailedLoadWithError;

			_WebView.ReceivedTitle += WebView_ReceivedTitle;
			_WebView.UISetStatusText += WebView_UISetStatusText;

			_WebView.UIGetFrame = webView => webView.Frame;
			_WebView.UIRunJavaScriptAlertPanelMessage += WebView_UIRunJavaScriptAlertPanelMessage;
			_WebView.UIRunJavaScriptConfirmationPanel = WebView_UIRunJavaScriptConfirmationPanel;
			_WebView.UIRunJavaScriptTextInputPanelWithFrame = WebView_UIRunJavaScriptTextInputPanelWithFrame;
			_WebView.UIAreToolbarsVisible = WebView_UIAreToolbarsVisible;
			_WebView.ClearedWindowObject += WebView_ClearedWindowObject;
			_WebView.ChangedLocationWithinPage += WebView_ChangedLocationWithinPage;

			_WebView.UIGetContextMenuItems = this.WebView_UIGetContextMenuItems;

			// Private browsing with autosave off keeps preferences and browsing data from
			// persisting between views.
			_WebView.Preferences.Autosaves = false;
			_WebView.Preferences.PrivateBrowsingEnabled = true;
			_WebView.Preferences.StandardFontFamily = "Times New Roman";
			_WebView.Preferences.DefaultFontSize = 16;

			// This will ignore the file:// vs http:// cross-site request violation.
			void_objc_msgSend_bool(_WebView.Preferences.Handle, new Selector("setWebSecurityEnabled:").Handle, false);

			// The initial navigation is started only after all handlers and preferences are in
			// place, so the first load's events are seen.
			_WebView.MainFrameUrl = createParams.Url;
		}

		#region Protected Methods

		protected override void Dispose(bool disposing)
		{
			// Handlers are detached before the WebView is disposed so that no late WebKit callback
			// reaches a half-torn-down object; the handlers also bail out on IsDisposed.
			if (disposing)
			{
				ClearScriptEvaluator();

				_WebView.StartedProvisionalLoad -= WebView_StartedProvisionalLoad;
				_WebView.FailedProvisionalLoad -= WebView_FailedProvisionalLoad;
				_WebView.FinishedLoad -= WebView_FinishedLoad;
				_WebView.FailedLoadWithError -= WebView_FailedLoadWithError;

				_WebView.ReceivedTitle -= WebView_ReceivedTitle;
				_WebView.UISetStatusText -= WebView_UISetStatusText;

				_WebView.UIGetFrame = null;
				_WebView.UIRunJavaScriptAlertPanelMessage -= WebView_UIRunJavaScriptAlertPanelMessage;
				_WebView.UIRunJavaScriptConfirmationPanel = null;
				_WebView.UIRunJavaScriptTextInputPanelWithFrame = null;
				_WebView.UIAreToolbarsVisible = null;
				_WebView.ClearedWindowObject -= WebView_ClearedWindowObject;
				_WebView.ChangedLocationWithinPage -= WebView_ChangedLocationWithinPage;
				_WebView.UIGetContextMenuItems = null;

				_WebView.Dispose();
				_WebView = null;

				_WindowLoadCallback = null;
				_WindowErrorCallback = null;
			}

			base.Dispose(disposing);
		}

		#endregion

		#region Event Handlers

		private void WebView_StartedProvisionalLoad(object sender, WebFrameEventArgs e)
		{
			if (IsDisposed)
				return;

			// Subframes raise the same events; comparing native handles with the main frame's
			// limits state changes to top-level navigation.
			if (_WebView.MainFrame != null && e.ForFrame.Handle == _WebView.MainFrame.Handle)
			{
				// LoadingUrl is the target being fetched, while Url changes only when a load
				// fails, finishes or moves within the page.
				_LoadingUrl = e.ForFrame.WebView.MainFrameUrl;
				NotifyPropertyHandler("LoadingUrl");

				_IsLoading = true;
				UpdateCanGoBackAndForward();
			}
		}

		private void WebView_FailedProvisionalLoad(object sender, WebFrameErrorEventArgs e)
		{
			if (IsDisposed)
				return;

			if (_WebView.MainFrame != null && e.ForFrame.Handle == _WebView.MainFrame.Handle)
			{
				_Url = e.ForFrame.DataSource.Request.Url.ToString();
				NotifyPropertyHandler("Url");

				_IsLoading = false;
				UpdateCanGoBackAndForward();
			}
		}

		private void WebView_FailedLoadWithError(object sender, WebFrameErrorEventArgs e)
		{
			if (IsDisposed)
				return;

			// Only acts while a main-frame load is in progress, so an error after a finished load
			// does not flip the busy state again.
			if (_WebView.MainFrame != null && e.ForFrame.Handle == _WebView.MainFrame.Handle && _IsLoading)
			{
				_IsLoading = false;
				_IsBusy = false;
				NotifyPropertyHandler("IsBusy");
			}
		}

		private void WebView_FinishedLoad(object sender, WebFrameEventArgs e)
		{
			if (IsDisposed)
				return;

			if (_WebView.MainFrame != null && e.ForFrame.Handle == _WebView.MainFrame.Handle)
			{
				// Url is always reported; LoadingUrl and IsBusy are added only when they changed,
				// so listeners get one batched notification.
				var propertyHandlerList = new List<string>() { "Url" };

				_Url = e.ForFrame.DataSource.Request.Url.ToString();
				if (_LoadingUrl != _Url)
				{
					_LoadingUrl = _Url;
					propertyHandlerList.Add("LoadingUrl");
				}

				if (_IsLoading)
				{
					_IsLoading = false;
					propertyHandlerList.Add("IsBusy");
				}

				// The previous page's evaluator is dropped before hooks are added for the new
				// document; a new one is set in WebView_OnWindowLoad.
				ClearScriptEvaluator();
				NotifyPropertyHandler(propertyHandlerList);


				// Set up basic error handling.
				WebScriptObject windowScriptObject = _WebView.WindowScriptObject;
				windowScriptObject.SetValueForKey(_WindowErrorCallback = new ScriptAction(WebView_OnWindowError), new NSString("__xbrowseScriptError"));
				// The listener copies message, file, line and column into a window array as
				// strings, then calls back into WebView_OnWindowError, which reads that array by
				// index.
				windowScriptObject.EvaluateWebScript("window.addEventListener('error', function (e) { window.__xbrowseScriptErrorObject = [''+e.message, ''+e.filename, ''+e.lineno, ''+e.colno]; __xbrowseScriptError.call(); });");

				// Check if the document is already loaded.
				object readyState = _WebView.StringByEvaluatingJavaScriptFromString("document.readyState");
				// A page can already be complete when FinishedLoad fires, in which case a load
				// listener would never run, so the callback is invoked directly.
				if (readyState as string == "complete")
				{
					_WindowLoadCallback = null;
					WebView_OnWindowLoad();
				}
				else
				{
					// Document isn't loaded yet; wait for the window to be loaded.
					windowScriptObject.SetValueForKey(_WindowLoadCallback = new ScriptAction(WebView_OnWindowLoad), new NSString("__xbrowseScriptAction"));
					windowScriptObject.EvaluateWebScript("window.addEventListener('load', function (e) { __xbrowseScriptAction.call(); });");
				}
			}
		}

		/// <summary>
		/// Reads the array the injected error listener left on the window and raises it as a
		/// ConsoleMessage; it does nothing when no property handler is attached or the array is
		/// missing.
		/// </summary>
		private void WebView_OnWindowError()
		{
			if (!HasPropertyHandler)
				return;

			WebScriptObject windowScriptObject = _WebView.WindowScriptObject;
			if (windowScriptObject == null)
				return;

			NSObject messageObject = windowScriptObject.ValueForKey(new NSString("__xbrowseScriptErrorObject"));
			if (messageObject == null)
				return;

			// WebScriptObject exposes JavaScript array elements as keys "0" to "3", matching the
			// order written by the injected listener.
			string msgString = messageObject.ValueForKey(new NSString("0")).Description;
			string locFileName = messageObject.ValueForKey(new NSString("1")).Description;
			string locLineString = messageObject.ValueForKey(new NSString("2")).Description;
			string locCharString = messageObject.ValueForKey(new NSString("3")).Description;

			int locLine, locChar;
			// An empty message becomes "Script error." and non-numeric line or column text becomes
			// 0, so "12" parses to 12 while "undefined" yields 0.
			XBrowseConsoleMessage consoleMessage = new XBrowseConsoleMessage(string.IsNullOrEmpty(msgString) ? "Script error." : msgString, locFileName ?? "", int.TryParse(locLineString, out locLine) ? locLine : 0, int.TryParse(locCharString, out locChar) ? locChar : 0);
			NotifyPropertyHandler(new string[] { "ConsoleMessage" }, new object[] { consoleMessage });
		}

		/// <summary>
		/// Runs from the page's load event or directly from FinishedLoad; the history flags are
		/// refreshed only after the evaluator has been installed.
		/// </summary>
		private async void WebView_OnWindowLoad()
		{
			WebScriptObject scriptObject = _WebView.WindowScriptObject;
			await SetScriptEvaluatorAsync(new SafariScriptEvaluator(scriptObject), true);

			UpdateCanGoBackAndForward();
		}

		/// <summary>
		/// Compares cached flags with WebKit's current state and notifies only the names that
		/// changed; for example, if _CanGoBack was false and the WebView can now go back, only
		/// "CanGoBack" is sent, and nothing is sent when all three match.
		/// </summary>
		private void UpdateCanGoBackAndForward()
		{
			// IsBusy follows _IsLoading, which load start sets and load finish or failure clears.
			bool isBusy = _IsLoading;
			bool canGoBack = _WebView.CanGoBack();
			bool canGoForward = _WebView.CanGoForward();

			List<string> propertyHandlerList = new List<string>();
			if (_IsBusy != isBusy)
			{
				_IsBusy = isBusy;
				propertyHandlerList.Add("IsBusy");
			}

			if (_CanGoBack != canGoBack)
			{
				_CanGoBack = canGoBack;
				propertyHandlerList.Add("CanGoBack");
			}

			if (_CanGoForward != canGoForward)
			{
				_CanGoForward = canGoForward;
				propertyHandlerList.Add("CanGoForward");
			}

			if (propertyHandlerList.Count > 0)
				NotifyPropertyHandler(propertyHandlerList);
		}

		private void WebView_ReceivedTitle(object sender, WebFrameTitleEventArgs e)
		{
			if (IsDisposed)
				return;

			if (_WebView.MainFrame != null && e.ForFrame.Handle == _WebView.MainFrame.Handle)
			{
				_DocumentTitle = e.Title;
				NotifyPropertyHandler("DocumentTitle");
			}
		}

		private void WebView_UISetStatusText(object sender, WebViewStatusTextEventArgs e)
		{
			if (IsDisposed)
				return;

			// Status text is not filtered by frame, unlike the load and title events.
			_StatusText = e.Text;
			NotifyPropertyHandler("StatusText");
		}

		private void WebView_ClearedWindowObject(object sender, WebFrameScriptFrameEventArgs e)
		{
			if (IsDisposed)
				return;

			if (_WebView.MainFrame != null && e.ForFrame.Handle == _WebView.MainFrame.Handle)
			{
				// WebKit clears the window object when a new document begins, so an evaluator
				// bound to the old one is released here.
				ClearScriptEvaluator();
			}
		}

		/// <summary>
		/// Fragment and in-page navigations produce no new load, so both URL fields are updated
		/// together here.
		/// </summary>
		private void WebView_ChangedLocationWithinPage(object sender, WebFrameEventArgs e)
		{
			if (IsDisposed)
				return;

			if (_WebView.MainFrame != null && e.ForFrame.Handle == _WebView.MainFrame.Handle)
			{
				string url = e.ForFrame.DataSource.Request.Url.ToString();
				_LoadingUrl = url;
				_Url = url;

				NotifyPropertyHandler(new string[] { "Url", "LoadingUrl" });
			}
		}

		private static void WebView_UIRunJavaScriptAlertPanelMessage(object sender, WebViewJavaScriptFrameEventArgs e)
		{
			// The informative text is treated as a format string, so each % is doubled; a message
			// of "50%" is passed as "50%%" and shown as "50%".
			using (NSAlert alert = NSAlert.WithMessage(((WebView)sender).MainFrameUrl, "OK", null, null, e.WithMessage.Replace("%", "%%")))
			{
				RunModalAlert(alert, (WebView)sender);
			}
		}

		private static bool WebView_UIRunJavaScriptConfirmationPanel(WebView sender, string prompt, WebFrame initiatedByFrame)
		{
			using (NSAlert alert = NSAlert.WithMessage(sender.MainFrameUrl, "OK", "Cancel", null, prompt.Replace("%", "%%")))
			{
				// RunModal returns 1 for the default OK button, so any other result, such as
				// Cancel, makes confirm return false.
				return RunModalAlert(alert, sender) == 1;
			}
		}

		private static string WebView_UIRunJavaScriptTextInputPanelWithFrame(WebView sender, string prompt, string defaultText, WebFrame initiatedByFrame)
		{
			using (NSAlert alert = NSAlert.WithMessage(sender.MainFrameUrl, "OK", "Cancel", null, prompt.Replace("%", "%%")))
			{
				// The prompt's default text is preloaded in a 350 by 48 field shown inside the
				// alert.
				NSTextField textField = new NSTextField(new CoreGraphics.CGRect(new CoreGraphics.CGPoint(0, 0), new CoreGraphics.CGSize(350, 48)))
				{
					StringValue = defaultText
				};

				alert.AccessoryView = textField;

				// OK returns the field's current text; Cancel returns an empty string.
				return RunModalAlert(alert, sender) == 1 ? ((NSControl)alert.AccessoryView).StringValue : "";
			}
		}

		/// <summary>
		/// Workaround for '[NSAlert runModal]' and '- [NSController commitEditing]' deadlock issue. 
		/// </summary>
		private static int RunModalAlert(NSAlert alert, NSView view)
		{
			// Without a view in a window there is no sheet parent, so the alert runs app-modal.
			if ((!(view != null)) || (!(view.Window != null)))
				return (int)alert.RunModal();

			NSWindow window = view.Window;
			// The window's previous sheet-positioning callback is saved and restored in the
			// finally block, even if the sheet throws.
			NSWindowSheetRect oldWillPositionSheet = window.WillPositionSheet;
			try
			{
				// Places the sheet at the view's own edge rather than the window's: the view's
				// bounds are converted to window coordinates, Y is moved to the rectangle's Bottom
				// value and height is set to 0, giving a zero-height line for the sheet to drop
				// from.
				window.WillPositionSheet = (NSWindow w, NSWindow sheet, CoreGraphics.CGRect frame) =>
				{
					CoreGraphics.CGRect rectSheet = view.ConvertRectToView(view.Bounds, null);
					rectSheet.Y = rectSheet.Bottom;
					rectSheet.Height = 0;
					return rectSheet;
				};
				return (int)alert.RunSheetModal(window);
			}
			finally
			{
				window.WillPositionSheet = oldWillPositionSheet;
			}
		}

		/// <summary>
		/// Reports hidden toolbars to page script for every request.
		/// </summary>
		private static bool WebView_UIAreToolbarsVisible(WebView sender)
		{
			return false;
		}

		#endregion

		#region Public Methods

		public override Task<string> IdentityAsync()
		{
			return Task.FromResult(_Identity);
		}

		public override Task<IntPtr> NativeWindowAsync()
		{
			return Task.FromResult(_WebView.Handle);
		}

		public override Task SetBoundsAsync(int x, int y, int width, int height)
		{
			_WebView.Frame = new CoreGraphics.CGRect(x, y, width, height);
			return Task.FromResult(0);
		}

		/// <summary>
		/// Releasing focus does nothing; giving focus is posted to the current
		/// SynchronizationContext, so the caller needs one, and the task completes only once the
		/// posted call has run.
		/// </summary>
		public override Task SetFocusAsync(bool give)
		{
			if (!give)
			{
				return Task.FromResult(true);
			}
			else
			{
				TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();
				System.Threading.SynchronizationContext.Current.Post(
					(object data) =>
					{
						// The view may have been disposed or removed from its window between
						// posting and running, so both are checked before changing first
						// responder.
						if (_WebView != null && _WebView.Window != null)
						{
							_WebView.Window.MakeFirstResponder(_WebView);
						}
						task.SetResult(true);
					},
					null
				);
				return task.Task;
			}
		}

		public override Task GoBackAsync()
		{
			_WebView.GoBack();
			return Task.FromResult(0);
		}

		public override Task GoForwardAsync()
		{
			_WebView.GoForward();
			return Task.FromResult(0);
		}

		/// <summary>
		/// A null or empty URL is ignored without stopping the current load.
		/// </summary>
		public override Task NavigateAsync(string url)
		{
			if (string.IsNullOrEmpty(url))
				return Task.FromResult(0);

			// Navigate requires absolute URL for WebKit.
			if (!(url.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) ||
				url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || 
				url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || 
				url.StartsWith("/", StringComparison.Ordinal) || 
				url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)))
			{
				url = "http://" + url;
			}

			// The current main-frame load is stopped first so that its events do not interleave
			// with the new navigation.
			_WebView.MainFrame.StopLoading();
			// Local paths containing any character above 0xFF are built as file URLs from the
			// path, where a trailing slash marks a directory, instead of being passed as URL text.
			if (url.StartsWith("/", StringComparison.Ordinal) && url.Any(ch => ch > 0xFF))
			{
				// WebKit will not handle unescaped non-latin-1 local paths correctly.
				_WebView.MainFrame.LoadRequest(new NSUrlRequest(new NSUrl(url, url.EndsWith("/", StringComparison.Ordinal))));
			}
			else
			{
				_WebView.MainFrameUrl = url;
			}

			// Refreshes IsBusy and the history flags at once; the later provisional-load event
			// updates them again.
			UpdateCanGoBackAndForward();

			return Task.FromResult(0);
		}

		public override Task NavigateToHtmlStringAsync(string html)
		{
			_WebView.MainFrame.StopLoading();
			// The HTML is loaded with a localhost base URL, which relative links in the string
			// resolve against.
			_WebView.MainFrame.LoadHtmlString(html, new NSUrl("http://localhost/"));
			return Task.FromResult(0);
		}

		public override Task ReloadAsync()
		{
			if (!string.IsNullOrEmpty(_Url) && (_Url.StartsWith("/", StringComparison.Ordinal) || _Url.IndexOf('#') < 0))
			{
				// Local paths become file URLs, with a trailing slash marking a directory; other
				// text is parsed as a URL.
				var url = _Url.StartsWith("/", StringComparison.Ordinal) ? new NSUrl(_Url, _Url.EndsWith("/", StringComparison.Ordinal)) : new NSUrl(_Url);
				_WebView.MainFrame.StopLoading();
				_WebView.MainFrame.LoadRequest(new NSUrlRequest(url, NSUrlRequestCachePolicy.ReloadIgnoringLocalCacheData, 0));
			}
			else
			{
				_WebView.MainFrame.Reload();
			}

			return Task.FromResult(0);
		}

		public override Task StopLoadAsync()
		{
			_WebView.MainFrame.StopLoading();
			return Task.FromResult(0);
		}

		/// <summary>
		/// Cut, copy and select-all are sent as raw Objective-C action messages with the WebView
		/// itself as the sender argument.
		/// </summary>
		public override Task CutAsync()
		{
			void_objc_msgSend_IntPtr(_WebView.Handle, new Selector("cut:").Handle, _WebView.Handle);
			return Task.FromResult(0);
		}

		public override Task CopyAsync()
		{
			void_objc_msgSend_IntPtr(_WebView.Handle, new Selector("copy:").Handle, _WebView.Handle);
			return Task.FromResult(0);
		}

		public override Task PasteAsync()
		{
			_WebView.Paste(_WebView);
			return Task.FromResult(0);
		}

		public override Task SelectAllAsync()
		{
			void_objc_msgSend_IntPtr(_WebView.Handle, new Selector("selectAll:").Handle, _WebView.Handle);
			return Task.FromResult(0);
		}

		/// <summary>
		/// Undo and redo go through the WebView's own undo manager.
		/// </summary>
		public override Task UndoAsync()
		{
			_WebView.UndoManager.Undo();
			return Task.FromResult(0);
		}

		public override Task RedoAsync()
		{
			_WebView.UndoManager.Redo();
			return Task.FromResult(0);
		}

		/// <summary>
		/// Answers from cached fields rather than querying WebKit, so values match the last
		/// notification sent; names not handled here go to the base class.
		/// </summary>
		public override object GetPropertyValue(string property)
		{
			switch (property)
			{
				case "IsInitialized":
					return true;

				case "CanGoBack":
					return _CanGoBack;

				case "CanGoForward":
					return _CanGoForward;

				case "IsBusy":
					return _IsLoading;

				// No load progress is tracked, so progress is reported as 100 at all times.
				case "Progress":
					return 100;

				case "StatusText":
					return _StatusText;

				case "DocumentTitle":
					return _DocumentTitle;

				case "Url":
					return Convert.ToString(_Url);

				case "LoadingUrl":
					return Convert.ToString(_LoadingUrl);

				default:
					return base.GetPropertyValue(property);
			}
		}

		#endregion

		#region Cancel Login Fix

		// Workaround for cancel button bug on authentication challenge sheets / dialogs in Xamarin.Mac.
		private delegate IntPtr CancelOrLogInDelegate(IntPtr self, IntPtr sel, IntPtr sender);
		/// <summary>
		/// Runtime handles found once by the static constructor; they stay zero when the class or
		/// an instance variable is not found.
		/// </summary>
		private static IntPtr WebAuthenticationPanelClass;
		private static IntPtr UsingSheetIvar;
		private static IntPtr PanelIvar;
		/// <summary>
		/// Held in static readonly fields so the delegates, whose function pointers are given to
		/// the Objective-C runtime, are never garbage collected.
		/// </summary>
		private static readonly CancelOrLogInDelegate WebAuthenticationPanel_CancelOverride;
		private static readonly CancelOrLogInDelegate WebAuthenticationPanel_LogInOverride;

		static SafariBrowseView()
		{
			// The authentication panel's methods are replaced only when the OS major version is
			// 14, and only after the class, both instance variables and both methods are found.
			if (Environment.OSVersion.Version.Major == 14)
			{
				WebAuthenticationPanelClass = new Class("WebAuthenticationPanel").Handle;
				if (WebAuthenticationPanelClass != IntPtr.Zero)
				{
					PanelIvar = class_getInstanceVariable(WebAuthenticationPanelClass, "panel");
					UsingSheetIvar = class_getInstanceVariable(WebAuthenticationPanelClass, "usingSheet");
					if (PanelIvar != IntPtr.Zero && UsingSheetIvar != IntPtr.Zero)
					{
						IntPtr cancelMethod = class_getInstanceMethod(WebAuthenticationPanelClass, new Selector("cancel:").Handle);
						IntPtr loginMethod = class_getInstanceMethod(WebAuthenticationPanelClass, new Selector("logIn:").Handle);
						if (cancelMethod != IntPtr.Zero && loginMethod != IntPtr.Zero)
						{
							WebAuthenticationPanel_CancelOverride = new CancelOrLogInDelegate(WebAuthenticationPanel_Cancel);
							// method_setImplementation replaces the method for every instance of
							// the class, so the change affects the whole process.
							method_setImplementation(cancelMethod, Marshal.GetFunctionPointerForDelegate(WebAuthenticationPanel_CancelOverride));

							WebAuthenticationPanel_LogInOverride = new CancelOrLogInDelegate(WebAuthenticationPanel_LogIn);
							method_setImplementation(loginMethod, Marshal.GetFunctionPointerForDelegate(WebAuthenticationPanel_LogInOverride));
						}
					}
				}
			}
		}

		/// <summary>
		/// Replacement for the panel's cancel: method; returns nil as a void Objective-C method
		/// would ignore.
		/// </summary>
		private static IntPtr WebAuthenticationPanel_Cancel(IntPtr self, IntPtr sel, IntPtr sender)
		{
			PerformLogInOrCancel(self, sender, true);
			return IntPtr.Zero;
		}

		private static IntPtr WebAuthenticationPanel_LogIn(IntPtr self, IntPtr sel, IntPtr sender)
		{
			PerformLogInOrCancel(self, sender, false);
			return IntPtr.Zero;
		}

		/// <summary>
		/// Reads the panel window and the sheet flag from the authentication object's instance
		/// variables, then ends the sheet or the modal session itself.
		/// </summary>
		private static void PerformLogInOrCancel(IntPtr self, IntPtr sender, bool isCancel)
		{
			IntPtr panelPtr = object_getIvar(self, PanelIvar);
			// Retain followed by autorelease keeps the panel alive until the current autorelease
			// pool drains, past the point where the sheet or modal session ends.
			void_objc_msgSend(IntPtr_objc_msgSend(panelPtr, new Selector("retain").Handle), new Selector("autorelease").Handle);
			if (isCancel)
			{
				// Prevent crash by keeping the delegate alive
				void_objc_msgSend(IntPtr_objc_msgSend(self, new Selector("retain").Handle), new Selector("autorelease").Handle);
			}
			// A nonzero usingSheet variable selects the sheet path; the return codes there are 0
			// for cancel and 1 for log-in.
			if (object_getIvar(self, UsingSheetIvar) != IntPtr.Zero)
			{
				// Main bug fix is passing 0 instead of isCancel
				void_objc_msgSend_IntPtr_int(
					IntPtr_objc_msgSend(panelPtr, new Selector("sheetParent").Handle),
					new Selector("endSheet:").Handle,
					panelPtr,
					(isCancel ? 0 : 1));
			}
			else
			{
				// In the app-modal path the window is ordered out and the modal loop is stopped
				// with 1 for cancel and 0 for log-in, the reverse of the sheet path's codes.
				void_objc_msgSend_IntPtr(panelPtr, new Selector("orderOut:").Handle, sender);
				NSApplication.SharedApplication.StopModalWithCode(isCancel ? 1 : 0);
			}
		}

		/// <summary>
		/// Each overload binds objc_msgSend with one fixed signature, so the declared argument and
		/// return types must match the selector being sent.
		/// </summary>
		[DllImport("libobjc", EntryPoint = "objc_msgSend")]
		private extern static void void_objc_msgSend(IntPtr receiver, IntPtr selector);

		[DllImport("libobjc", EntryPoint = "objc_msgSend")]
		private extern static void void_objc_msgSend_bool(IntPtr receiver, IntPtr selector, bool a);

		[DllImport("libobjc", EntryPoint = "objc_msgSend")]
		private extern static IntPtr IntPtr_objc_msgSend(IntPtr receiver, IntPtr selector);

		[DllImport("libobjc", EntryPoint = "objc_msgSend")]
		private extern static void void_objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector, IntPtr a);

		[DllImport("libobjc", EntryPoint = "objc_msgSend")]
		private extern static void void_objc_msgSend_IntPtr_int(IntPtr receiver, IntPtr selector, IntPtr a, int b);

		[DllImport("libobjc", EntryPoint = "method_setImplementation")]
		private extern static IntPtr method_setImplementation(IntPtr method, IntPtr imp);

		[DllImport("libobjc", EntryPoint = "class_getInstanceMethod")]
		private extern static IntPtr class_getInstanceMethod(IntPtr cls, IntPtr sel);

		[DllImport("libobjc", EntryPoint = "class_getInstanceVariable", CharSet = CharSet.Ansi)]
		private extern static IntPtr class_getInstanceVariable(IntPtr cls, string name);

		[DllImport("libobjc", EntryPoint = "object_getIvar")]
		private extern static IntPtr object_getIvar(IntPtr obj, IntPtr ivar);

		#endregion

		#region Private Constants & Classes

		/// <summary>
		/// Values start at 1 and rise by one in declared order; they are compared numerically with
		/// WebKit's menu tags, so members must not be reordered or inserted.
		/// </summary>
		private enum WebMenuItemTag
		{
			OpenLinkInNewWindow = 1,
			DownloadLinkToDisk,
			CopyLinkToClipboard,
			OpenImageInNewWindow,
			DownloadImageToDisk,
			CopyImageToClipboard,
			OpenFrameInNewWindow,
			Copy,
			GoBack,
			GoForward,
			Stop,
			Reload,
			Cut,
			Paste,
			SpellingGuess,
			NoGuessesFound,
			IgnoreSpelling,
			LearnSpelling,
			Other,
			SearchInSpotlight,
			SearchWeb,
			LookUpInDictionary,
			OpenWithDefaultApplication,
			PDFActualSize,
			PDFZoomIn,
			PDFZoomOut,
			PDFAutoSize,
			PDFSinglePage,
			PDFFacingPages,
			PDFContinuous,
			PDFNextPage,
			PDFPreviousPage
		}

		#endregion

		#region Remove Unneeded WebContent Menu Items
		// implement - (NSArray *)webView:(WebView *)sender contextMenuItemsForElement:(NSDictionary *)element defaultMenuItems:(NSArray *)defaultMenuItems;
		private NSMenuItem[] WebView_UIGetContextMenuItems(WebView sender, NSDictionary forElement, NSMenuItem[] defaultMenuItems)
		{
			// Copies the default items and removes seven tags, each opening or saving content
			// elsewhere or handing it to another application; the remaining items keep their
			// original order.
			var menuItems = new List<NSMenuItem>(defaultMenuItems);
			menuItems.RemoveAll(item =>
				item.Tag == (long)WebMenuItemTag.OpenLinkInNewWindow ||
				item.Tag == (long)WebMenuItemTag.DownloadLinkToDisk ||
				item.Tag == (long)WebMenuItemTag.OpenImageInNewWindow ||
				item.Tag == (long)WebMenuItemTag.DownloadImageToDisk ||
				item.Tag == (long)WebMenuItemTag.OpenFrameInNewWindow ||
				item.Tag == (long)WebMenuItemTag.SearchWeb ||
				item.Tag == (long)WebMenuItemTag.OpenWithDefaultApplication);
			return menuItems.ToArray();
		}

		#endregion
	}
}
