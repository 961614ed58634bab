/*
 * Embeds a Mozilla browser engine in a native window and exposes it through the XBrowseViewBase
 * async API. The constructor creates the engine's browser object, queries its focus, window and
 * navigation interfaces from it, attaches a platform native window and registers this view as
 * progress listener, then loads about:blank and defers any requested URL until that first load
 * stops. The engine calls back into the explicitly implemented chrome, progress, context menu,
 * tooltip and embedding interfaces; those callbacks update private fields and announce them
 * through NotifyPropertyHandler, and GetPropertyValue returns them by the same names. A nested
 * window creator routes popup requests back to the parent view, and a static subscriber list
 * shares one engine console listener among all views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Skybound.XBrowse.Mozilla.XpcomInterop;
using Skybound.XBrowse;
using System.Threading;


namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// Represents a browser control that displays an underlying Mozilla WebBrowser COM object.
	/// </summary>
	public class MozBrowseView : XBrowseViewBase, nsIWebBrowserChrome, nsIContextMenuListener2, nsIWebProgressListener, nsIInterfaceRequestor, nsIEmbeddingSiteWindow, nsISupportsWeakReference, nsIWeakReferenceManaged, nsITooltipListener
	{
		/// <summary>
		/// Key for the WindowClosed handlers stored in Events.
		/// </summary>
		static object WindowClosedEvent = new object();

		/// <summary>
		/// Browser object created in the constructor; the next three fields are interfaces queried
		/// from this same object.
		/// </summary>
		nsIWebBrowser WebBrowser;
		nsIWebBrowserFocus WebBrowserFocus;
		nsIBaseWindow BaseWindow;
		nsIWebNavigation WebNav;
		/// <summary>
		/// Set by the engine through SetChromeFlags or by WindowCreator for popups; checked in the
		/// constructor to decide whether to start with about:blank.
		/// </summary>
		int ChromeFlags;
		/// <summary>
		/// URL held back until the initial about:blank load stops; while it is non-null
		/// OnLocationChange does not publish Url.
		/// </summary>
		string StartupUrl;
		bool _IsInitialized, _IsBusy, _CanGoBack, _CanGoForward;
		bool _NoDefaultContextMenu;
		nsIClipboardCommands _ClipboardCommands;
		nsICommandManager _CommandManager;
		string _StatusText;
		bool _IsWindowModal;
		string _DocumentTitle;
		int _Progress;
		/// <summary>
		/// Holds a new evaluator only while SetScriptEvaluatorAsync is awaited, so
		/// ProcessScriptResponseInternal can route responses to it before it is assigned.
		/// </summary>
		MozScriptEvaluator UnassignedScriptEvaluator;
		/// <summary>
		/// Removes this view's console subscriber; replaced after each successful page load and
		/// called on dispose.
		/// </summary>
		Action MozConsoleUnsubscribe;
		XBrowseSecurityState _SecurityState;

		EventHandlerList Events = new EventHandlerList();
		IMozNativeWindow _NativeWindow;
		string _Url, _LoadingUrl;

		public MozBrowseView(XBrowseViewCreateParams createParams)
		{
			// Engine startup and window creator registration must happen before any instance is
			// created, so popups opened by this browser reach WindowCreator.
			Xpcom.Initialize();
			WindowCreator.Register();

			WebBrowser = Xpcom.CreateInstance<nsIWebBrowser>("@mozilla.org/embedding/browser/nsWebBrowser;1");
			WebBrowserFocus = Xpcom.QueryInterface<nsIWebBrowserFocus>(WebBrowser);
			BaseWindow = Xpcom.QueryInterface<nsIBaseWindow>(WebBrowser);
			WebNav = Xpcom.QueryInterface<nsIWebNavigation>(WebBrowser);

			// Makes this object the chrome that the engine calls back into for status, menus,
			// tooltips and window requests.
			WebBrowser.SetContainerWindow(this);

			//setup our native window
			_NativeWindow = MozPlatform.Current.CreateNativeWindow(createParams.ParentWindow, createParams.Width, createParams.Height);

			// InitWindow must precede Create; the engine window is parented to the native handle
			// with the requested size.
			BaseWindow.InitWindow(_NativeWindow.Handle, IntPtr.Zero, 0, 0, createParams.Width, createParams.Height);
			BaseWindow.Create();
			_NativeWindow.BaseWindow = BaseWindow;

			Guid handlerIID = typeof(nsIWebProgressListener).GUID;
			// Registers through a weak reference to this view, under the progress listener IID, so
			// OnStateChange and the other progress callbacks start arriving.
			WebBrowser.AddWebBrowserListener(nsIWeakReference.Alloc(this), ref handlerIID);

			BaseWindow.SetVisibility(true);

			if ((ChromeFlags & unchecked((int)nsIWebBrowserChromeConsts.CHROME_OPENAS_CHROME)) == 0)
			{
				//used to start off the navigation at window creation
				StartupUrl = createParams.Url;
				// Not awaited; when this blank load reports STATE_STOP, OnStateChange navigates to
				// StartupUrl.
				NavigateAsync("about:blank");
			}
		}

		/// <summary>
		/// Teardown runs only on an explicit dispose outside process shutdown or domain unload; in
		/// those cases an explicit dispose does nothing, and the finalizer path only calls the
		/// base.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!Environment.HasShutdownStarted && !AppDomain.CurrentDomain.IsFinalizingForUnload() && disposing)
			{
				// While true, the progress listener callbacks return at once, so events raised
				// during teardown touch no released objects.
				IsDisposing = true;

				try
				{
					if (MozConsoleUnsubscribe != null)
					{
						MozConsoleUnsubscribe();
						MozConsoleUnsubscribe = null;
					}

					// The interface check guards against a navigation object that is already null
					// or no longer answers; any load is stopped before the window is destroyed.
					if (Xpcom.QueryInterface<nsIWebNavigation>(WebNav) != null)
						WebNav.Stop(3);
					WebNav = null;

					if (Xpcom.QueryInterface<nsIBaseWindow>(BaseWindow) != null)
						BaseWindow.Destroy();

					BaseWindow = null;

					if (_NativeWindow != null)
						_NativeWindow.Dispose();

					// The base class is disposed only after the engine and native windows are
					// gone.
					base.Dispose(true);
				}
				finally
				{
					IsDisposing = false;
				}
			}
			else if (!disposing)
				base.Dispose(disposing);
		}
		public bool IsDisposing { get; private set; }
		public bool IsInitialized
		{
			get { return _IsInitialized; }
		}
		public bool IsBusy
		{
			get { return _IsBusy; }
		}

		/// <summary>
		/// Reads the live history flags (both false once WebNav is null) and notifies only the
		/// names that changed, in one call; e.g. CanGoBack false→true with forward unchanged
		/// notifies just "CanGoBack".
		/// </summary>
		void UpdateCommandStatus()
		{
			bool bCanGoBack = false;
			bool bCanGoForward = false;
			var propertiesChanged = new List<string>();

			if (WebNav != null)
			{
				bCanGoBack = WebNav.GetCanGoBack();
				bCanGoForward = WebNav.GetCanGoForward();
			}

			if (_CanGoBack != bCanGoBack)
			{
				_CanGoBack = bCanGoBack;
				propertiesChanged.Add("CanGoBack");
			}
			if (_CanGoForward != bCanGoForward)
			{
				_CanGoForward = bCanGoForward;
				propertiesChanged.Add("CanGoForward");
			}

			if (propertiesChanged.Count > 0)
				NotifyPropertyHandler(propertiesChanged);
		}

		/// <summary>
		/// Bounds are multiplied by the platform scale factor for both the native and engine
		/// windows; with scale 2, (10,20,300,200) becomes (20,40,600,400), and the int casts
		/// truncate fractions. Completes synchronously.
		/// </summary>
		public override Task SetBoundsAsync(int x, int y, int width, int height)
		{
			float scale = MozPlatform.Current.GetBoundsScaleFactor(_NativeWindow);
			MozPlatform.Current.SetBounds(_NativeWindow, x * scale, y * scale, width * scale, height * scale);
			BaseWindow.SetPositionAndSize((int)(x * scale), (int)(y * scale), (int)(width * scale), (int)(height * scale), 1);
			return Task.FromResult(0);
		}

		#region Navigation

		public override Task GoBackAsync()
		{
			// Requires both the cached flag and a live check, so a stale flag cannot trigger
			// GoBack.
			if (_CanGoBack && WebNav.GetCanGoBack())
				WebNav.GoBack();

			return Task.FromResult(0);
		}
		public override Task GoForwardAsync()
		{
			if (_CanGoForward && WebNav.GetCanGoForward())
				WebNav.GoForward();

			return Task.FromResult(0);
		}
		public override Task StopLoadAsync()
		{
			if (WebNav != null)
				WebNav.Stop(3);

			return Task.FromResult(0);
		}
		public override Task ReloadAsync()
		{
			return ReloadAsync(MozLoadFlags.None);
		}
		/// <summary>
		/// COM failures from Reload are swallowed, so the returned task always completes
		/// successfully.
		/// </summary>
		public Task ReloadAsync(MozLoadFlags flags)
		{
			if (WebNav != null)
			{
				try { WebNav.Reload((uint)flags); }
				catch (COMException) { }
			}

			return Task.FromResult(0);
		}

		public override Task NavigateAsync(string url)
		{
			return NavigateAsync(url, MozLoadFlags.None, null, null, null);
		}
		public Task<bool> NavigateAsync(string url, MozLoadFlags loadFlags)
		{
			return NavigateAsync(url, loadFlags, null, null, null);
		}
		/// <summary>
		/// Returns false for a null or empty URL or an absolute file URI whose path is neither an
		/// existing file nor directory; otherwise true only when LoadURI returns 0. A busy load is
		/// stopped first.
		/// </summary>
		public async Task<bool> NavigateAsync(string url, MozLoadFlags loadFlags, string referrer, byte[] postData, string additionalHeaders)
		{
			if (string.IsNullOrEmpty(url))
				return false;

			if (IsBusy)
				await StopLoadAsync();

			Uri uri;
			// Relative strings and non-file URIs pass through unchecked to LoadURI.
			if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out uri) && uri.IsAbsoluteUri)
				if (uri.IsFile && !File.Exists(uri.LocalPath) && !Directory.Exists(uri.LocalPath))
					return false;

			nsIInputStream postDataStream = null;
			nsIInputStream headers = null;

			if (postData != null)
			{
				// required for POST requests
				Array.Resize(ref postData, postData.Length + 2);
				// Array.Resize gave a new, two-longer array, so the caller's array is untouched;
				// e.g. "a=1" (3 bytes) grows to 5, shifts to indexes 2–4, then becomes "\r\na=1".
				Array.Copy(postData, 0, postData, 2, postData.Length - 2);
				postData[0] = (byte)'\r';
				postData[1] = (byte)'\n';

				postDataStream = ByteArrayInputStream.Create(postData);
			}

			if (!string.IsNullOrEmpty(additionalHeaders))
			{
				// required for POST requests
				if (!additionalHeaders.EndsWith("\r\n"))
					additionalHeaders += "\r\n";

				// Headers are encoded as UTF-8 after being forced to end with CRLF.
				headers = ByteArrayInputStream.Create(Encoding.UTF8.GetBytes(additionalHeaders));
			}

			nsIURI referrerUri = null;
			if (!string.IsNullOrEmpty(referrer))
			{
				// A referrer string is turned into an engine URI object through the IO service; no
				// referrer leaves it null.
				var ioService = Xpcom.GetService<nsIIOService>("@mozilla.org/network/io-service;1");
				referrerUri = ioService.NewURI(new nsACString(referrer), null, null);
			}

			return (WebNav.LoadURI(url, (uint)loadFlags, referrerUri, postDataStream, headers, IntPtr.Zero) == 0);
		}

		public override Task NavigateToHtmlStringAsync(string html)
		{
			// Null html yields an empty page; the markup is UTF-8 then base64 encoded, e.g. "<b>"
			// becomes "data:text/html;base64,PGI+", loaded without history entry and bypassing
			// cache.
			return NavigateAsync("data:text/html;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html ?? "")), MozLoadFlags.InhibitHistory | MozLoadFlags.BypassCache);
		}

		/// <summary>
		/// Gets or sets a value indicating whether the default items are left out of the right-click menu.
		/// </summary>
		[DefaultValue(false)]
		[Description("Removes default items from the standard context menu.  The ShowContextMenu event is still raised to add custom items.")]
		public bool NoDefaultContextMenu
		{
			get { return _NoDefaultContextMenu; }
			set { _NoDefaultContextMenu = value; }
		}
		public string Url
		{
			get { return _Url; }
		}
		#endregion

		public override Task SetFocusAsync(bool give)
		{
			var tcs = new TaskCompletionSource<bool>();
			// Requires SynchronizationContext.Current to be set; the focus change runs later on
			// that context and the task completes only after it has run.
			SynchronizationContext.Current.Post(_ =>
			{
				if (give)
					WebBrowserFocus.Activate();
				else
					WebBrowserFocus.Deactivate();

				tcs.SetResult(true);
			}, null);

			return tcs.Task;
		}

		#region ClipboardCommands

		/// <summary>
		/// Queried from the browser on first use and cached for the view's lifetime.
		/// </summary>
		nsIClipboardCommands ClipboardCommands { get { return _ClipboardCommands ?? (_ClipboardCommands = Xpcom.QueryInterface<nsIClipboardCommands>(WebBrowser)); } }

		public override Task CutAsync()
		{
			ClipboardCommands.CutSelection();
			return Task.FromResult(0);
		}

		public override Task CopyAsync()
		{
			ClipboardCommands.CopySelection();
			return Task.FromResult(0);
		}

		public override Task PasteAsync()
		{
			ClipboardCommands.Paste();
			return Task.FromResult(0);
		}

		public override Task SelectAllAsync()
		{
			ClipboardCommands.SelectAll();
			return Task.FromResult(0);
		}

		/// <summary>
		/// Same lazy query-and-cache as ClipboardCommands.
		/// </summary>
		nsICommandManager CommandManager { get { return _CommandManager = _CommandManager ?? Xpcom.QueryInterface<nsICommandManager>(WebBrowser); } }

		public override Task UndoAsync()
		{
			CommandManager.DoCommand("cmd_undo", null, null);
			return Task.FromResult(0);
		}

		public override Task RedoAsync()
		{
			CommandManager.DoCommand("cmd_redo", null, null);
			return Task.FromResult(0);
		}

		#endregion

		#region nsIWebBrowserChrome

		/// <summary>
		/// statusType is ignored; every status message replaces StatusText.
		/// </summary>
		void nsIWebBrowserChrome.SetStatus(int statusType, string status)
		{
			_StatusText = status;
			NotifyPropertyHandler("StatusText");
		}
		nsIWebBrowser nsIWebBrowserChrome.GetWebBrowser()
		{
			return WebBrowser;
		}
		void nsIWebBrowserChrome.SetWebBrowser(nsIWebBrowser webBrowser)
		{
			WebBrowser = webBrowser;
		}

		/// <summary>
		/// Returns 0 as the COM success code.
		/// </summary>
		int nsIWebBrowserChrome.GetChromeFlags(out int retVal)
		{
			retVal = ChromeFlags;
			return 0;
		}
		void nsIWebBrowserChrome.SetChromeFlags(int flags)
		{
			ChromeFlags = flags;
		}
		void nsIWebBrowserChrome.DestroyBrowserWindow()
		{
			// Only raises WindowClosed; the view is not disposed here.
			OnWindowClosed(EventArgs.Empty);
		}
		public event EventHandler WindowClosed
		{
			add { Events.AddHandler(WindowClosedEvent, value); }
			remove { Events.RemoveHandler(WindowClosedEvent, value); }
		}
		protected virtual void OnWindowClosed(EventArgs e)
		{
			var eventHandler = (EventHandler)Events[WindowClosedEvent];
			if (eventHandler != null)
				eventHandler(this, e);
		}

		void nsIWebBrowserChrome.SizeBrowserTo(int cx, int cy)
		{
		}
		/// <summary>
		/// These three members only track a flag and log; no modal loop is run.
		/// </summary>
		void nsIWebBrowserChrome.ShowAsModal()
		{
			Console.Error.WriteLine("ShowAsModal");
			_IsWindowModal = true;
		}
		bool nsIWebBrowserChrome.IsWindowModal()
		{
			Console.Error.WriteLine("IsWindowModal");
			return _IsWindowModal;
		}
		void nsIWebBrowserChrome.ExitModalEventLoop(int status)
		{
			Console.Error.WriteLine("ExitModalEventLoop");
			_IsWindowModal = false;
		}

		#endregion

		#region ContextMenu

		/// <summary>
		/// Builds the menu from the current command state each time: Undo/Redo when either undo or
		/// redo is supported, otherwise Back/Forward/Reload, then image and link copy items,
		/// Cut/Copy/Paste and Select All, with separators between groups. With NoDefaultContextMenu
		/// set, the platform is still asked to show an empty item list.
		/// </summary>
		void nsIContextMenuListener2.OnShowContextMenu(uint aContextFlags, nsIContextMenuInfo info)
		{
			//no menu is shown when there is no target node
			nsIDOMNode node = info.GetTargetNode();
			if (node == null)
				return;

			var items = new List<MozMenuItem>();

			if (!NoDefaultContextMenu)
			{
				if (CommandManager.IsCommandSupported("cmd_undo", null) ||
					CommandManager.IsCommandSupported("cmd_redo", null))
				{
					items.Add(new MozMenuItem("Undo", async (a, d) => await UndoAsync(), CommandManager.IsCommandEnabled("cmd_undo", null)));
					items.Add(new MozMenuItem("Redo", async (a, d) => await RedoAsync(), CommandManager.IsCommandEnabled("cmd_redo", null)));
				}
				else
				{
					items.Add(new MozMenuItem("Back", async (a, d) => await GoBackAsync(), _CanGoBack));
					items.Add(new MozMenuItem("Forward", async (a, d) => await GoForwardAsync(), _CanGoForward));
					items.Add(new MozMenuItem("Reload", async (a, d) => await ReloadAsync()));
				}

				items.Add(MozMenuItem.CreateSeparator());

				bool canCopy;
				// canCopy is reused for each query; an item is added only when the call returns 0
				// and sets the flag true.
				bool canCopyImageContents = ClipboardCommands.CanCopyImageContents(out canCopy) == 0 && canCopy;
				if (canCopyImageContents)
					items.Add(new MozMenuItem("Copy Image Contents", (a, d) => ClipboardCommands.CopyImageContents()));

				bool canCopyImageLocation = ClipboardCommands.CanCopyImageLocation(out canCopy) == 0 && canCopy;
				if (canCopyImageLocation)
					items.Add(new MozMenuItem("Copy Image Location", (a, d) => ClipboardCommands.CopyImageLocation()));

				bool canCopyLinkLocation = ClipboardCommands.CanCopyLinkLocation(out canCopy) == 0 && canCopy;
				if (canCopyLinkLocation)
					items.Add(new MozMenuItem("Copy Link Location", (a, d) => ClipboardCommands.CopyLinkLocation()));

				// The separator appears only when at least one image or link item was added,
				// avoiding two adjacent separators.
				if (canCopyImageContents || canCopyImageLocation || canCopyLinkLocation)
					items.Add(MozMenuItem.CreateSeparator());

				// Cut's enabled state comes from the delete command rather than a cut command.
				bool canCut = CommandManager.IsCommandEnabled("cmd_delete", null);
				bool canCopyText = CommandManager.IsCommandEnabled("cmd_copy", null);
				bool canPaste = CommandManager.IsCommandEnabled("cmd_paste", null);

				items.Add(new MozMenuItem("Cut", (a, d) => ClipboardCommands.CutSelection(), canCut));
				items.Add(new MozMenuItem("Copy", (a, d) => ClipboardCommands.CopySelection(), canCopyText));
				items.Add(new MozMenuItem("Paste", (a, d) => ClipboardCommands.Paste(), canPaste));

				items.Add(MozMenuItem.CreateSeparator());
				items.Add(new MozMenuItem("Select All", async (a, d) => await SelectAllAsync()));
			}

			MozPlatform.Current.ShowContextMenu(_NativeWindow, items.ToArray());
		}
		#endregion

		#region nsIInterfaceRequestor
		/// <summary>
		/// Requests for the DOM window interface are answered with the browser's content window;
		/// every other IID is queried on this view.
		/// </summary>
		int nsIInterfaceRequestor.GetInterface(ref Guid uid, out nint ppv)
		{
			object instance = this;

			if (WebBrowser != null && uid == typeof(nsIDOMWindow).GUID)
				instance = WebBrowser.GetContentDOMWindow();

			return Xpcom.QueryNativeInterface(instance, uid, out ppv);
		}
		#endregion

		#region nsIEmbeddingSiteWindow
		/// <summary>
		/// Dimension requests from the engine are ignored, and GetDimensions leaves the caller's
		/// values unchanged.
		/// </summary>
		void nsIEmbeddingSiteWindow.SetDimensions(uint flags, int x, int y, int cx, int cy)
		{
		}
		void nsIEmbeddingSiteWindow.GetDimensions(uint flags, ref int x, ref int y, ref int cx, ref int cy)
		{
		}

		void nsIEmbeddingSiteWindow.SetFocus()
		{
			if (BaseWindow != null)
				BaseWindow.SetFocus();
		}
		bool nsIEmbeddingSiteWindow.GetVisibility()
		{
			return true;
		}
		void nsIEmbeddingSiteWindow.SetVisibility(bool aVisibility)
		{
		}
		void nsIEmbeddingSiteWindow.GetTitle(nsAString aString)
		{
		}
		void nsIEmbeddingSiteWindow.SetTitle(nsAString aTitle)
		{
			// Title changes are stored and announced as DocumentTitle; GetTitle below writes
			// nothing back.
			_DocumentTitle = aTitle.ToString();
			NotifyPropertyHandler("DocumentTitle");
		}
		nint nsIEmbeddingSiteWindow.GetSiteWindow()
		{
			return _NativeWindow.Handle;
		}
		void nsIEmbeddingSiteWindow.Blur()
		{
		}

		#endregion

		/// <summary>
		/// Each call allocates a new weak reference to this view.
		/// </summary>
		nint nsISupportsWeakReference.GetWeakReference()
		{
			return nsIWeakReference.Alloc(this);
		}

		int nsIWeakReferenceManaged.QueryReferent(ref Guid uuid, out nint result)
		{
			return Xpcom.QueryNativeInterface(this, uuid, out result);
		}

		#region nsIWebProgressListener

		public int Progress
		{
			get { return _Progress; }
		}
		/// <summary>
		/// Only top-level network start and stop are handled. Start marks the view busy, records
		/// the request name as LoadingUrl and drops the script evaluator; stop clears busy, then
		/// either runs the deferred startup navigation or, after a successful non-blank load,
		/// installs a script evaluator and a console subscription.
		/// </summary>
		async void nsIWebProgressListener.OnStateChange(nsIWebProgress aWebProgress, nsIRequest aRequest, int aStateFlags, int aStatus)
		{
			if (IsDisposing)
				return;

			var topLevelWebProgress = aWebProgress.GetIsTopLevel();

			if (topLevelWebProgress)
			{
				// received NOTIFY_NETWORK on top-level window
				if ((0 != ((uint)aStateFlags & (uint)nsIWebProgressListenerConsts.STATE_IS_NETWORK))
					&& (0 != ((uint)aStateFlags & (uint)nsIWebProgressListenerConsts.STATE_START)))
				{
					_IsBusy = true;
					string s = nsString.Get(new nsString.StringAttributeUtf8(aRequest.GetName));

					_LoadingUrl = s;
					ClearScriptEvaluator();
					NotifyPropertyHandler(new[] { "IsBusy", "LoadingUrl" });
				}

				// received STOP_NETWORK on top-level window
				if ((0 != ((uint)aStateFlags & (uint)nsIWebProgressListenerConsts.STATE_IS_NETWORK))
					&& (0 != ((uint)aStateFlags & (uint)nsIWebProgressListenerConsts.STATE_STOP)))
				{
					// True only for the first stop, so IsInitialized is announced once.
					bool isNavigating = !_IsInitialized;

					_IsInitialized = true;
					_IsBusy = false;

					var updatedPropertyNames = new List<string>{ "IsBusy" };
					if (isNavigating)
						updatedPropertyNames.Add("IsInitialized");

					NotifyPropertyHandler(updatedPropertyNames);

					// StartupUrl is consumed once, so later stops take the else branch.
					if (StartupUrl != null)
					{
						//holdover navigation if the browse view was created with a specified URL.
						var url = StartupUrl;
						StartupUrl = null;
						await NavigateAsync(url);
					}
					else
					{
						// Status 0 means the load succeeded; failed loads and about:blank get no
						// evaluator.
						if (aStatus == 0 && _LoadingUrl != "about:blank")
						{
							// Stored before the await so responses arriving during assignment can
							// be routed to it.
							UnassignedScriptEvaluator = new MozScriptEvaluator(WebBrowser);
							
							bool evaluatorAssigned = false;
							try
							{
								evaluatorAssigned = await SetScriptEvaluatorAsync(UnassignedScriptEvaluator, true);
							}
							finally
							{
								// Cleared in finally so a failed assignment does not leave a stale
								// pending evaluator.
								UnassignedScriptEvaluator = null;
							}

							if (evaluatorAssigned)
							{
								Action consoleUnsub = SubscribeConsoleListener(WebBrowser.GetContentDOMWindow(), message =>
								{
									XBrowseConsoleMessage consoleMessage;

									nsIScriptError scriptError = (nsIScriptError)Xpcom.QueryInterface(message, typeof(nsIScriptError));
									if (scriptError != null)
									{
										// Script errors with the lowest flag bit set are dropped
										// rather than reported.
										if ((scriptError.GetFlags() & 1) == 1)
											return;

										string messageText = nsString.Get(new nsString.StringAttributeUnicode(scriptError.GetErrorMessage));
										string fileName = nsString.Get(new nsString.StringAttributeUnicode(scriptError.GetSourceName));
										int line = scriptError.GetLineNumber();
										int column = scriptError.GetColumnNumber();
										consoleMessage = new XBrowseConsoleMessage(messageText, fileName, line, column);
									}
									else
									{
										consoleMessage = new XBrowseConsoleMessage(message.GetMessage(), "", 0, 0);
									}

									NotifyPropertyHandler(new[] { "ConsoleMessage" }, consoleMessage);
								});

								// The previous subscription is removed first, so each view keeps
								// at most one console subscriber.
								if (MozConsoleUnsubscribe != null)
									MozConsoleUnsubscribe();

								MozConsoleUnsubscribe = consoleUnsub;
							}
						}

						// StatusText is cleared and ScriptEvaluator announced even when no
						// evaluator was assigned.
						_StatusText = "";
						NotifyPropertyHandler(new[] { "ScriptEvaluator", "StatusText" });
					}
				}
			}
		}

		internal bool ProcessScriptResponseInternal(string response)
		{
			// A pending evaluator takes precedence over the assigned one; false when neither
			// exists.
			var evaluator = UnassignedScriptEvaluator ?? GetPropertyValue("ScriptEvaluator") as MozScriptEvaluator;
			return evaluator != null && evaluator.ProcessScriptResponseInternal(response);
		}

		void nsIWebProgressListener.OnProgressChange(nsIWebProgress aWebProgress, nsIRequest aRequest, int aCurSelfProgress, int aMaxSelfProgress, int aCurTotalProgress, int aMaxTotalProgress)
		{
			if (IsDisposing || !aWebProgress.GetIsTopLevel())
				return;

			int curProgress = aCurTotalProgress;
			// Negative or zero maximum becomes int.MaxValue, giving near-zero percentages; e.g. 50
			// of 200 gives 25, 300 of 200 is capped to 100. Decimal arithmetic keeps cur * 100
			// from overflowing int.
			int maxProgress = Math.Max(aMaxTotalProgress, 0);
			if (maxProgress == 0)
				maxProgress = int.MaxValue;

			if (curProgress > maxProgress)
				curProgress = maxProgress;

			_Progress = (int)((decimal)curProgress * 100 / maxProgress);

			NotifyPropertyHandler("Progress");
		}
		void nsIWebProgressListener.OnLocationChange(nsIWebProgress aWebProgress, nsIRequest aRequest, nsIURI aLocation, int aFlags)
		{
			if (IsDisposing || !aWebProgress.GetIsTopLevel())
				return;

			string s = nsString.Get(new nsString.StringAttributeUtf8(aLocation.GetSpec));
			// While a startup URL is pending, the about:blank location is not published.
			if (StartupUrl == null)
			{
				_Url = s;
				NotifyPropertyHandler("Url");
				UpdateCommandStatus();
			}
		}
		void nsIWebProgressListener.OnStatusChange(nsIWebProgress aWebProgress, nsIRequest aRequest, int aStatus, string aMessage)
		{
			if (IsDisposing || !aWebProgress.GetIsTopLevel())
				return;

			// Status text and command state are updated only while a document is loading.
			if (aWebProgress.GetIsLoadingDocument())
			{
				UpdateCommandStatus();
				_StatusText = aMessage;
				NotifyPropertyHandler("StatusText");
			}
		}

		void nsIWebProgressListener.OnSecurityChange(nsIWebProgress aWebProgress, nsIRequest aRequest, int aState)
		{
			if (IsDisposing || !aWebProgress.GetIsTopLevel())
				return;

			// Insecure is tested before broken and secure; if no flag matches, the previous state
			// is kept but still announced.
			if (((uint)aState & (uint)nsIWebProgressListenerConsts.STATE_IS_INSECURE) != 0)
				_SecurityState = XBrowseSecurityState.Insecure;
			else if (((uint)aState & (uint)nsIWebProgressListenerConsts.STATE_IS_BROKEN) != 0)
				_SecurityState = XBrowseSecurityState.Broken;
			else if (((uint)aState & (uint)nsIWebProgressListenerConsts.STATE_IS_SECURE) != 0)
				_SecurityState = XBrowseSecurityState.Secure;

			NotifyPropertyHandler("SecurityState");
		}
		#endregion

		/// <summary>
		/// Raised by WindowCreator for popups that are not chrome windows; a handler sets
		/// BrowseView to supply the new view.
		/// </summary>
		public event MozCreateWindowEventHandler CreateWindow;
		protected virtual void OnCreateWindow(MozCreateWindowEventArgs e)
		{
			var eventHandler = CreateWindow;
			if (eventHandler != null)
				eventHandler(this, e);
		}

		void nsITooltipListener.OnShowTooltip(int aXCoords, int aYCoords, string aTipText, string aTipDir)
		{
			MozPlatform.Current.ShowToolTip(_NativeWindow, aXCoords, aYCoords, aTipText);
		}
		void nsITooltipListener.OnHideTooltip()
		{
			MozPlatform.Current.HideToolTip(_NativeWindow);
		}

		public override Task<IntPtr> NativeWindowAsync()
		{
			return Task.FromResult(_NativeWindow.Handle);
		}
		public nint NativeWindow
		{
			get { return _NativeWindow.Handle; }
		}

		public override Task<string> IdentityAsync()
		{
			return Task.FromResult(Identity);
		}
		public string Identity
		{
			// "Mozilla_" plus the engine version plus "_Win32" on Windows NT, otherwise "_Mac";
			// e.g. version "X" on Windows gives "Mozilla_X_Win32".
			get { return "Mozilla_" + Xpcom.VersionString + (Environment.OSVersion.Platform == PlatformID.Win32NT ? "_Win32" : "_Mac"); }
		}

		/// <summary>
		/// Names match those passed to NotifyPropertyHandler; ScriptEvaluator and any other name
		/// fall through to the base class.
		/// </summary>
		public override object GetPropertyValue(string property)
		{
			switch (property)
			{
				case "IsInitialized": return IsInitialized;
				case "CanGoBack": return _CanGoBack;
				case "CanGoForward": return _CanGoForward;
				case "IsBusy": return IsBusy;
				case "Progress": return _Progress;
				case "StatusText": return _StatusText;
				case "DocumentTitle": return _DocumentTitle;
				case "Url": return _Url;
				case "LoadingUrl": return _LoadingUrl;
				case "SecurityState": return _SecurityState;
			}

			return base.GetPropertyValue(property);
		}

		internal static nsIConsoleService ConsoleService
		{
			// Fetched once and cached for all views.
			get { return _ConsoleService = _ConsoleService ?? Xpcom.GetService<nsIConsoleService>("@mozilla.org/consoleservice;1"); }
		}

		private static nsIConsoleService _ConsoleService;

		#region WindowCreator class...
		/// <summary>
		/// Its static constructor runs on first access through Register and installs one instance
		/// with the window watcher when the watcher service is available.
		/// </summary>
		private class WindowCreator : nsIWindowCreator
		{
			static WindowCreator()
			{
				nsIWindowWatcher ww = Xpcom.GetService<nsIWindowWatcher>("@mozilla.org/embedcomp/window-watcher;1");
				if (ww != null)
					ww.SetWindowCreator(new WindowCreator());
			}

			public static void Register()
			{
				 //this function needs to be called somewhere to cause the static initializer to get called.
			}

			public nsIWebBrowserChrome CreateChromeWindow(nsIWebBrowserChrome parent, uint chromeFlags)
			{
				// Chrome windows become top-level app shell windows, parented to the parent view's
				// content window or, for a foreign parent, to the parent queried as a window
				// proxy.
				if ((chromeFlags & unchecked((uint)nsIWebBrowserChromeConsts.CHROME_OPENAS_CHROME)) != 0)
				{
					nsIAppShellService appShellService = Xpcom.GetService<nsIAppShellService>("@mozilla.org/appshell/appShellService;1");
					var parentView = parent as MozBrowseView;
					mozIDOMWindowProxy parentWindow = parentView != null ? parentView.WebBrowser.GetContentDOMWindow() : Xpcom.QueryInterface<mozIDOMWindowProxy>(parent);
					return Xpcom.QueryInterface<nsIWebBrowserChrome>(appShellService.CreateTopLevelWindow(null, null, chromeFlags, -1, -1, null, parentWindow));
				}
				else
				{
					var parentBrowseView = parent as MozBrowseView;

					if (parentBrowseView != null)
					{
						MozCreateWindowEventArgs createWindow = new MozCreateWindowEventArgs((MozWindowFlags)chromeFlags);
						// The parent view's CreateWindow handlers may supply a view; it receives
						// the requested chrome flags before being returned.
						parentBrowseView.OnCreateWindow(createWindow);
						if (createWindow.BrowseView != null)
						{
							Xpcom.QueryInterface<nsIWebBrowserChrome>(createWindow.BrowseView).SetChromeFlags((int)chromeFlags);
							return createWindow.BrowseView;
						}

						// Without a supplied view, a beep plays and a 100×100 view with the
						// parent's identity is returned.
						SystemSounds.Beep.Play();
						return new MozBrowseView(new XBrowseViewCreateParams { Width = 100, Height = 100, Identity = (parent as MozBrowseView).Identity });
					}
					else
					{
						SystemSounds.Beep.Play();
						return new MozBrowseView(new XBrowseViewCreateParams());
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Shared by all views; one engine console listener stays registered while this list is
		/// non-empty.
		/// </summary>
		private static readonly List<Action<nsIConsoleMessage>> ConsoleSubscribers = new List<Action<nsIConsoleMessage>>();
		private static SubscribersConsoleListener RegisteredConsoleListener;

		private class SubscribersConsoleListener : nsIConsoleListener
		{
			public void Observe(nsIConsoleMessage aMessage)
			{
				// Iterates a snapshot so subscribers can unsubscribe while messages are delivered.
				foreach (var listener in MozBrowseView.ConsoleSubscribers.ToArray())
					listener(aMessage);
			}
		}

		/// <summary>
		/// Messages that are not script errors reach every subscriber; script errors reach only the
		/// subscriber for their outer window, and every other subscriber prints non-flagged ones to
		/// standard output with the source line cut to 80 characters plus "...". With two views A
		/// and B, an error from B goes to B's handler and is printed once by A's subscriber.
		/// </summary>
		private static Action SubscribeConsoleListener(object window, Action<nsIConsoleMessage> messageHandler)
		{
			if (window == null)
				throw new ArgumentNullException("window");
			if (messageHandler == null)
				throw new ArgumentNullException("messageHandler");

			var WindowUtils = Xpcom.QueryInterface<nsIDOMWindowUtils>(window);
			var windowId = WindowUtils.GetOuterWindowIDOrZero();

			Action<nsIConsoleMessage> subscriber = message =>
			{
				var error = (nsIScriptError)Xpcom.QueryInterface(message, typeof(nsIScriptError));
				if (error == null || windowId == error.GetOuterWindowID())
					messageHandler(message);
				else if (error != null && (error.GetFlags() & 1) == 0)
				{
					var column = error.GetColumnNumber();
					var line = error.GetLineNumber();
					var sourceLine = nsString.Get(new nsString.StringAttributeUnicode(error.GetSourceLine));
					var sourceName = nsString.Get(new nsString.StringAttributeUnicode(error.GetSourceName));
					var errorMessage = nsString.Get(new nsString.StringAttributeUnicode(error.GetErrorMessage));
					Console.WriteLine("{0}[{1}:{2}] {3}\n{4}", sourceName, line, column, errorMessage, (sourceLine.Length > 80) ? sourceLine.Substring(0, 80) + "..." : sourceLine);
				}
			};

			lock (ConsoleSubscribers)
			{
				ConsoleSubscribers.Add(subscriber);
				// The engine listener is registered when the first subscriber arrives, under the
				// same lock that guards the list.
				if (ConsoleSubscribers.Count == 1 && RegisteredConsoleListener == null)
					ConsoleService.RegisterListener(RegisteredConsoleListener = new SubscribersConsoleListener());
			}

			// The returned action removes this subscriber and unregisters the engine listener when
			// the last one leaves.
			return () =>
			{
				lock (ConsoleSubscribers)
				{
					ConsoleSubscribers.Remove(subscriber);
					if (ConsoleSubscribers.Count == 0 && RegisteredConsoleListener != null)
					{
						ConsoleService.UnregisterListener(RegisteredConsoleListener);
						RegisteredConsoleListener = null;
					}
				}
			};
		}
	}
}
