/*
 * Hosts a CEF browser as a child of a given native window and exposes it through the XBrowse view
 * API. The constructor initializes the runtime and asks CEF to create the browser. The instance
 * arrives later, in the life-span handler's OnAfterCreated, which stores it, completes the
 * native-window task, sizes the window and loads the pending URL on the captured synchronization
 * context. Until then, browser commands do nothing, while NavigateAsync records the URL for that
 * first load. The nested handlers turn CEF callbacks for title, address, status, console, loading
 * state, load start and load end into cached field values and property notifications, posted
 * through OnSynchronizationContext.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xilium.CefGlue;
using Skybound.XBrowse.Chrome.Win32;
using Skybound.XBrowse.Chrome.Mac;
using System.Threading;

namespace Skybound.XBrowse.Chrome
{
	public class ChromeBrowseView : XBrowseViewBase, IDisposable
	{
		/// <summary>
		/// The creation parameters are kept because the browser arrives asynchronously;
		/// OnAfterCreated reads the parent window, size and URL from them.
		/// </summary>
		private nint CreateParamsParentWindow;
		private string CreateParamsUrl;
		private int CreateParamsWidth;
		private int CreateParamsHeight;
		/// <summary>
		/// Null until OnAfterCreated's posted action runs, so every command checks it, and
		/// IsDisposed, before use.
		/// </summary>
		private CefBrowser Browser;
		/// <summary>
		/// Created only on Windows in OnAfterCreated and disposed with the view; both stay null on
		/// other platforms.
		/// </summary>
		private IDisposable KeyboardHook;
		private IDisposable FocusSubclass;

		/// <summary>
		/// Completed with the browser's window handle in OnAfterCreated. It is set to null on
		/// dispose, and NativeWindowAsync then answers zero.
		/// </summary>
		private TaskCompletionSource<nint> _NativeWindow = new TaskCompletionSource<nint>();
		private string _DocumentTitle;
		private string _Url;
		private string _LoadingUrl;
		private string _StatusText;
		private bool _IsBusy;
		private bool _CanGoBack;
		private bool _CanGoForward;
		/// <summary>
		/// Set by OnBeforeBrowse and cleared by the next main-frame OnLoadStart. It lets
		/// OnLoadStart tell a real navigation to the current URL apart from a load start with no
		/// browse request before it.
		/// </summary>
		private bool _BeforeBrowseCalledBeforeLoadStart;
		private readonly string _Identity;
		/// <summary>
		/// Captured on the thread that constructs the view; handler updates are run on it.
		/// </summary>
		private readonly SynchronizationContext SyncContext = SynchronizationContext.Current;

		public ChromeBrowseView(XBrowseViewCreateParams createParams)
		{
			// Runtime setup must come before any CEF call; Initialize does its work only on its
			// first call per process.
			ChromeRuntime.Initialize();

			_Identity = createParams.Identity;
			CreateParamsParentWindow = createParams.ParentWindow;
			// Stored so OnAfterCreated can load it once the browser exists; NavigateAsync may
			// replace it before then.
			CreateParamsUrl = GetUrlForNativation(createParams.Url);
			CreateParamsWidth = createParams.Width;
			CreateParamsHeight = createParams.Height;

			// The browser window becomes a child of the parent window, placed at its origin with
			// the requested width and height.
			var windowInfo = CefWindowInfo.Create();
			windowInfo.SetAsChild(CreateParamsParentWindow, new CefRectangle
			{
				X = 0,
				Y = 0,
				Width = createParams.Width,
				Height = createParams.Height
			});

			var webClient = new CefWebClient(this);

			var browserSettings = new CefBrowserSettings();

			if(CefRuntime.Platform == CefRuntimePlatform.MacOSX)
			{
				Skybound.XBrowse.Chrome.Mac.MacChromePlatform.InitializeMessageLoopObserver();
				Skybound.XBrowse.Chrome.Mac.MacChromePlatform.DisableAcceleratedScrolling(createParams.ParentWindow);
			}

			// Creation is asynchronous: the browser instance reaches this view through
			// CefWebClient's life-span handler, not as a return value.
			CefBrowserHost.CreateBrowser(windowInfo, webClient, browserSettings, GetUrlForNativation(createParams.Url));
		}

		/// <summary>
		/// Runs the action inline when already on the captured context, otherwise posts it. Posted
		/// actions run later, so callers copy the CEF values they need before posting, as
		/// OnLoadStart and OnLoadEnd do with frame identifiers.
		/// </summary>
		private void OnSynchronizationContext(Action action)
		{
			if(SynchronizationContext.Current == SyncContext)
				action();
			else
				SyncContext.Post(_ => action(), null);
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				// The close is forced; the life-span handler's DoClose then destroys the native
				// window and disposes the host and browser.
				if (Browser != null && !Browser.IsDisposed)
					Browser.GetHost().CloseBrowser(true);
				if (KeyboardHook != null)
					KeyboardHook.Dispose();
				if (FocusSubclass != null)
					FocusSubclass.Dispose();

				// Dropping the task makes later NativeWindowAsync calls return zero and makes
				// OnAfterCreated skip SetResult.
				_NativeWindow = null;
			}

			base.Dispose(disposing);
		}

		public override Task<string> IdentityAsync()
		{
			return Task.FromResult(_Identity);
		}

		/// <summary>
		/// Awaiting this before the browser exists waits until OnAfterCreated supplies the handle.
		/// </summary>
		public override Task<nint> NativeWindowAsync()
		{
			if (_NativeWindow != null)
				return _NativeWindow.Task;
			return Task.FromResult(IntPtr.Zero);
		}

		/// <summary>
		/// Moves and sizes the browser's own native window. A zero handle, as after dispose, does
		/// nothing; platforms other than Windows and macOS throw.
		/// </summary>
		public override async Task SetBoundsAsync(int x, int y, int width, int height)
		{
			var nativeWindow = await NativeWindowAsync();
			if (nativeWindow != IntPtr.Zero)
			{
				if (CefRuntime.Platform == CefRuntimePlatform.Windows)
					Win32ChromePlatform.SetBounds(nativeWindow, x, y, width, height);
				else if (CefRuntime.Platform == CefRuntimePlatform.MacOSX)
					MacChromePlatform.SetBounds(nativeWindow, x, y, width, height);
				else
					throw new PlatformNotSupportedException();
			}
		}

		public override Task SetFocusAsync(bool give)
		{
			if (Browser != null && !Browser.IsDisposed)
				Browser.GetHost().SetFocus(give);
			return Task.FromResult(0);
		}

		/// <summary>
		/// Like the other browser commands here, this is skipped, returning a completed task, when
		/// the browser is not yet created or is disposed.
		/// </summary>
		public override Task GoBackAsync()
		{
			if (Browser != null && !Browser.IsDisposed)
				Browser.GoBack();
			return Task.FromResult(0);
		}

		public override Task GoForwardAsync()
		{
			if (Browser != null && !Browser.IsDisposed)
				Browser.GoForward();
			return Task.FromResult(0);
		}

		/// <summary>
		/// Before the browser exists, the URL is only stored and OnAfterCreated loads it;
		/// afterwards it goes straight to the main frame.
		/// </summary>
		public override Task NavigateAsync(string url)
		{
			if(Browser != null)
			{
				if (!Browser.IsDisposed && Browser.GetMainFrame() != null)
					Browser.GetMainFrame().LoadUrl(GetUrlForNativation(url));
			}
			else
				CreateParamsUrl = GetUrlForNativation(url);
			return Task.FromResult(0);
		}

		private static string GetUrlForNativation(string url)
		{
			//Fix for Mac CEF weirdness.
			if (CefRuntime.Platform == CefRuntimePlatform.MacOSX && url != null && url.Length > 2 && url[0] == '/' && char.IsLetterOrDigit(url[1]))
				return "file://" + url;
			return url;
		}

		/// <summary>
		/// The HTML is loaded into the main frame with a fixed localhost address as its page URL.
		/// </summary>
		public override Task NavigateToHtmlStringAsync(string html)
		{
			if (Browser != null && !Browser.IsDisposed)
				Browser.GetMainFrame().LoadString(html, "http://localhost");
			return Task.FromResult(0);
		}

		public override Task ReloadAsync()
		{
			// The reload bypasses the cache.
			if (Browser != null && !Browser.IsDisposed)
				Browser.ReloadIgnoreCache();
			return Task.FromResult(0);
		}

		public override Task StopLoadAsync()
		{
			if (Browser != null && !Browser.IsDisposed)
				Browser.StopLoad();
			return Task.FromResult(0);
		}

		/// <summary>
		/// The editing commands act on the focused frame and do nothing when no frame has focus.
		/// </summary>
		public override Task CutAsync()
		{
			if (Browser != null && !Browser.IsDisposed)
			{
				var frame = Browser.GetFocusedFrame();
				if (frame != null)
					frame.Cut();
			}
			return Task.FromResult(0);
		}

		public override Task CopyAsync()
		{
			if (Browser != null && !Browser.IsDisposed)
			{
				var frame = Browser.GetFocusedFrame();
				if (frame != null)
					frame.Copy();
			}
			return Task.FromResult(0);
		}

		public override Task PasteAsync()
		{
			if (Browser != null && !Browser.IsDisposed)
			{
				var frame = Browser.GetFocusedFrame();
				if (frame != null)
					frame.Paste();
			}
			return Task.FromResult(0);
		}

		public override Task SelectAllAsync()
		{
			if (Browser != null && !Browser.IsDisposed)
			{
				var frame = Browser.GetFocusedFrame();
				if (frame != null)
					frame.SelectAll();
			}
			return Task.FromResult(0);
		}

		public override Task UndoAsync()
		{
			if (Browser != null && !Browser.IsDisposed)
			{
				var frame = Browser.GetFocusedFrame();
				if (frame != null)
					frame.Undo();
			}
			return Task.FromResult(0);
		}

		public override Task RedoAsync()
		{
			if (Browser != null && !Browser.IsDisposed)
			{
				var frame = Browser.GetFocusedFrame();
				if (frame != null)
					frame.Redo();
			}
			return Task.FromResult(0);
		}

		/// <summary>
		/// Answers from fields cached by the CEF handlers, so values change only once their posted
		/// updates have run; unknown names fall through to the base class.
		/// </summary>
		public override object GetPropertyValue(string property)
		{
			switch(property)
			{
				case "IsInitialized":
					return true;
				case "CanGoBack":
					return _CanGoBack;
				case "CanGoForward":
					return _CanGoForward;
				case "IsBusy":
					return _IsBusy;
				case "Progress":
					return 100; //We don't expose progress in Chrome, so just say it is always done.
				case "StatusText":
					return _StatusText;
				case "DocumentTitle":
					return _DocumentTitle;
				case "Url":
					return Convert.ToString(_Url);
				case "LoadingUrl":
					return Convert.ToString(_LoadingUrl);
			}
			return base.GetPropertyValue(property);
		}

		/// <summary>
		/// Hands CEF four handlers, each holding a reference back to this view; every call returns
		/// the same instances.
		/// </summary>
		private class CefWebClient : CefClient
		{
			private readonly ChromeBrowseView BrowseView;
			private readonly CefWebLifeSpanHandler LifeSpanHandler;
			private readonly CefWebDisplayHandler DisplayHandler;
			private readonly CefWebLoadHandler LoadHandler;
			private readonly CefRequestHandler RequestHandler;

			public CefWebClient(ChromeBrowseView browseView)
			{
				BrowseView = browseView;
				LifeSpanHandler = new CefWebLifeSpanHandler(BrowseView);
				DisplayHandler = new CefWebDisplayHandler(BrowseView);
				LoadHandler = new CefWebLoadHandler(BrowseView);
				RequestHandler = new CefWebRequestClient(BrowseView);
			}

			protected override CefLifeSpanHandler GetLifeSpanHandler()
			{
				return LifeSpanHandler;
			}

			protected override CefDisplayHandler GetDisplayHandler()
			{
				return DisplayHandler;
			}

			protected override CefLoadHandler GetLoadHandler()
			{
				return LoadHandler;
			}

			protected override CefRequestHandler GetRequestHandler()
			{
				return RequestHandler;
			}

		}

		private class CefWebLifeSpanHandler : CefLifeSpanHandler
		{
			private readonly ChromeBrowseView BrowseView;

			public CefWebLifeSpanHandler(ChromeBrowseView browseView)
			{
				BrowseView = browseView;
			}

			protected override void OnAfterCreated(CefBrowser browser)
			{
				base.OnAfterCreated(browser);

				// The Windows keyboard hook and focus subclass are built here on the CEF callback
				// thread; only the field assignments are posted.
				Win32.Win32ChromeKeyboardHook keyboardHook = CefRuntime.Platform == CefRuntimePlatform.Windows ? new Win32.Win32ChromeKeyboardHook(BrowseView.CreateParamsParentWindow) : null;
				Win32.Win32ChromeFocusSubclass focusSubclass = CefRuntime.Platform == CefRuntimePlatform.Windows ? new Win32.Win32ChromeFocusSubclass(BrowseView.CreateParamsParentWindow, browser.GetHost().GetWindowHandle()) : null;

				BrowseView.OnSynchronizationContext(async () =>
				{
					BrowseView.Browser = browser;
					BrowseView.KeyboardHook = keyboardHook;
					BrowseView.FocusSubclass = focusSubclass;

					// The handle must be published before SetBoundsAsync, which awaits
					// NativeWindowAsync and would otherwise wait on a task that is never
					// completed.
					if(BrowseView._NativeWindow != null)
						BrowseView._NativeWindow.SetResult(browser.GetHost().GetWindowHandle());

					await BrowseView.SetBoundsAsync(0, 0, BrowseView.CreateParamsWidth, BrowseView.CreateParamsHeight);

					// Loads the URL given at construction, or the latest one from a NavigateAsync
					// that came before the browser existed.
					if (!string.IsNullOrEmpty(BrowseView.CreateParamsUrl))
						browser.GetMainFrame().LoadUrl(BrowseView.CreateParamsUrl);
				});
			}

			protected override bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName, CefWindowOpenDisposition targetDisposition, bool userGesture, CefPopupFeatures popupFeatures, CefWindowInfo windowInfo, ref CefClient client, CefBrowserSettings settings, ref bool noJavascriptAccess)
			{
				// Returning true cancels the popup, so links that ask for a new window open
				// nothing.
				return true;
			}

			protected override bool DoClose(CefBrowser browser)
			{
				// Uses the view's stored browser, not the parameter, to reach the host.
				var browserHost = BrowseView.Browser.GetHost();

				var windowHandle = browserHost.GetWindowHandle();
				// On Windows the window is destroyed right here; elsewhere the destruction is
				// posted to the synchronization context.
				if (CefRuntime.Platform == CefRuntimePlatform.Windows)
					Win32ChromePlatform.DestroyWindow(windowHandle);
				else
					BrowseView.OnSynchronizationContext(() => MacChromePlatform.DestroyWindow(windowHandle));

				browserHost.Dispose(); //We are disposing of the host here since CoreBrowser.Dispose may still be in-progress, and this event may never fire otherwise.
				BrowseView.Browser.Dispose();

				//Allow the close.
				return true;
			}
		}

		/// <summary>
		/// Each callback copies its value into the view and raises a property notification on the
		/// synchronization context.
		/// </summary>
		private class CefWebDisplayHandler : CefDisplayHandler
		{
			private readonly ChromeBrowseView BrowseView;

			public CefWebDisplayHandler(ChromeBrowseView webEngine)
			{
				BrowseView = webEngine;
			}

			protected override void OnTitleChange(CefBrowser browser, string title)
			{
				BrowseView.OnSynchronizationContext(() =>
				{
					BrowseView._DocumentTitle = title;
					BrowseView.NotifyPropertyHandler("DocumentTitle");
				});
			}

			protected override void OnAddressChange(CefBrowser browser, CefFrame frame, string url)
			{
				// Only main-frame address changes update Url; subframe navigations are ignored.
				if (frame.IsMain)
				{
					BrowseView.OnSynchronizationContext(() =>
					{
						BrowseView._Url = url;
						BrowseView.NotifyPropertyHandler("Url");
					});
				}
			}

			protected override void OnStatusMessage(CefBrowser browser, string value)
			{
				BrowseView.OnSynchronizationContext(() =>
				{
					BrowseView._StatusText = value;
					BrowseView.NotifyPropertyHandler("StatusText");
				});
			}

			protected override bool OnConsoleMessage(CefBrowser browser, CefLogSeverity level, string message, string source, int line)
			{
				// The severity level is not passed on; the message, source and line go into the
				// notification.
				var consoleMessage = new XBrowseConsoleMessage (message, source, line, 0);
				BrowseView.OnSynchronizationContext(() =>
				{
					BrowseView.NotifyPropertyHandler(new[] { "ConsoleMessage" }, new object[] { consoleMessage });
				});
				// Returning true marks the message as handled, so CEF does not also write it to
				// its console output.
				return true;
			}

		}

		private class CefWebLoadHandler : CefLoadHandler
		{
			private readonly ChromeBrowseView BrowseView;

			public CefWebLoadHandler(ChromeBrowseView browseView)
			{
				BrowseView = browseView;
			}

			/// <summary>
			/// Decides whether the current script evaluator survives this load. It survives when
			/// only the fragment changed, or when the URL equals the current one and no
			/// OnBeforeBrowse came first. Example: page.html#a to page.html#b keeps it; a
			/// navigation to page.html through OnBeforeBrowse drops it.
			/// </summary>
			protected override void OnLoadStart(CefBrowser browser, CefFrame frame, CefTransitionType transitionType)
			{
				if(frame.IsMain)
				{
					var frameUrl = frame.Url;
					var frameIdentifier = frame.Identifier;

					var scriptEvaluatorStillValid = IsWindowLocationHashChange(frameUrl, BrowseView._Url ?? "") || (frameUrl == BrowseView._Url && !BrowseView._BeforeBrowseCalledBeforeLoadStart);
					// Reset here so the flag only covers the single browse-to-load-start pair that
					// set it.
					BrowseView._BeforeBrowseCalledBeforeLoadStart = false;

					if (!scriptEvaluatorStillValid)
						BrowseView.DisposeScriptEvaluator();

					BrowseView.OnSynchronizationContext(() =>
					{
						// LoadingUrl is reported on every main-frame load start, even when its
						// value did not change.
						var changed = new List<string>();

						BrowseView._LoadingUrl = frameUrl;
						changed.Add("LoadingUrl");

						if(!scriptEvaluatorStillValid)
						{
							ChromeScriptEvaluator.Remove(browser, frameIdentifier);
							BrowseView.ClearScriptEvaluator();
						}

						BrowseView.NotifyPropertyHandler(changed);
					});
				}
				base.OnLoadStart(browser, frame, transitionType);
			}

			/// <summary>
			/// True only when the URLs differ but match once everything from the first '#' is
			/// removed. Example: "a.html#x" and "a.html" give true; identical URLs give false;
			/// "a.html" and "b.html#x" give false.
			/// </summary>
			private static bool IsWindowLocationHashChange(string url1, string url2)
			{
				if (url1 == url2)
					return false;

				//crop off the '#'-part of the url, and check if both urls are the same
				int index = url1.IndexOf('#');
				url1 = index == -1 ? url1 : url1.Substring(0, index);

				index = url2.IndexOf('#');
				url2 = index == -1 ? url2 : url2.Substring(0, index);

				return url1 == url2;
			}

			/// <summary>
			/// Only values that differ from the cached ones are updated and named in one
			/// notification, and nothing is raised when none changed.
			/// </summary>
			protected override void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward)
			{
				BrowseView.OnSynchronizationContext(() =>
				{
					var changed = new List<string>();

					if (BrowseView._IsBusy != isLoading)
					{
						BrowseView._IsBusy = isLoading;
						changed.Add("IsBusy");
					}

					if (BrowseView._CanGoBack != canGoBack)
					{
						BrowseView._CanGoBack = canGoBack;
						changed.Add("CanGoBack");
					}

					if (BrowseView._CanGoForward != canGoForward)
					{
						BrowseView._CanGoForward = canGoForward;
						changed.Add("CanGoForward");
					}

					if (changed.Count > 0)
						BrowseView.NotifyPropertyHandler(changed);

				});
			}

			protected override void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode)
			{
				// An evaluator is attached only for main-frame loads with a status below 300.
				if(frame.IsMain && httpStatusCode < 300)
				{
					var frameIdentifier = frame.Identifier;
					BrowseView.OnSynchronizationContext(async () =>
					{
						// The frame is looked up again by identifier inside the posted action, and
						// a null result skips attaching.
						var frameObject = browser.GetFrame(frameIdentifier);
						if(frameObject != null)
							await BrowseView.SetScriptEvaluatorAsync(ChromeScriptEvaluator.GetOrCreate(browser, frameObject), false);
					});
				}
			}
		}

		private class CefWebRequestClient : CefRequestHandler
		{
			private readonly ChromeBrowseView BrowseView;

			public CefWebRequestClient(ChromeBrowseView browseView)
			{
				BrowseView = browseView;
			}
			protected override bool GetAuthCredentials(CefBrowser browser, CefFrame frame, bool isProxy, string host, int port, string realm, string scheme, CefAuthCallback callback)
			{
				// Returns true at once so CEF keeps the request waiting, then shows the dialog on
				// the synchronization context and either continues with the entered credentials or
				// cancels.
				BrowseView.OnSynchronizationContext(async () =>
				{
					var parentWindow = await BrowseView.NativeWindowAsync();
					var e = new XBrowseAuthenticationArgs
					{
						ParentWindow = parentWindow,
						DialogTitle = isProxy ? "Proxy Authentication" : "Server Authentication",
						Text = "The server \"" + (host ?? "?") + ((port == 0 || port == 80 || port == 443) ? "" : ":" + port) + "\" requires a user name and password.",
						Buttons = new[] { "OK", "Cancel", null },
						UserName = "",
						Password = ""
					};
					var basePlatform = XBrowsePlatform.Current;
					if(basePlatform.ShowAuthenticationDialog(e))
						callback.Continue(e.UserName, e.Password);
					else
						callback.Cancel();
				});
				return true;
			}

			protected override bool OnBeforeBrowse(CefBrowser browser, CefFrame frame, CefRequest request, bool userGesture, bool isRedirect)
			{
				// Marks that a browse request came before the next OnLoadStart, which reads and
				// resets the flag.
				BrowseView._BeforeBrowseCalledBeforeLoadStart = true;
				return base.OnBeforeBrowse(browser, frame, request, userGesture, isRedirect);
			}
		}

	}
}
