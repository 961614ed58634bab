namespace Skybound.XApp.DocumentModel
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;
	using System.Timers;
	using ApplicationServices;
	using Responsive;
	using Responsive.DocumentModel;
	using Selective;

	/// <summary>
	/// Represents a running application that open and edits documents.
	/// </summary>
	/// <remarks>
	/// <para>
	/// There is at most one <see cref="XApplication"/> instance running at a time.  Launch your
	/// application's main loop by calling <see cref="Run"/> and passing an instance of a subclass
	/// of <see cref="XApplication"/> that is customized for your individual application.
	/// </para>
	/// <para>
	/// When <see cref="Run"/> is called, a standard menu-bar will be initialized and then
	/// <see cref="BuildMenuBar"/> is called to allow you to customize it.  It will also setup
	/// this <see cref="XApplication"/> instance as the provider of <see cref="IDocUIWindow"/>
	/// instances for its <see cref="FileTypes"/>.  Finally, it will open all of the documents
	/// that were specified on the command line with <see cref="OpenCommandLineDocuments"/>.
	/// </para>
	/// </remarks>
	public abstract class XApplication : IDocWorkspaceHandler, IResponder, IDisposable
	{
		//==========================================
		// CLASS
		//==========================================	

		private static XApplication _Instance = null;

		/// <summary>
		/// Creates the user interface window for the specified document type.
		/// </summary>
		/// <param name="fileType">Indicates the type of document being edited.</param>
		protected abstract XDialog CreateDialogForFileType(DocFileType fileType);

		/// <summary>
		/// Creates an instance of <see cref="IDocVersionedState"/> or
		/// <see cref="IDocAsyncVersionedState"/> corresponding to the specified file type.
		/// </summary>
		/// <param name="data">Bytes of the document file to open.</param>
		/// <param name="fileType">Indicates the type of the document file being edited.</param>
		/// <returns>
		/// A Task that returns an <see cref="IDocVersionedState"/> or
		/// <see cref="IDocAsyncVersionedState"/> implementation capable of managing one version
		/// of the document plus its saved <see cref="DocWindowState"/> data.  May return null
		/// if the specified <paramref name="fileType"/> is unknown and can't be opened.
		/// </returns>
		public abstract Task<IDocVersionedState> CreateVersionedState(byte[] data, DocFileType fileType);

		/// <summary>
		/// Gets active instance of <see cref="XApplication"/> for the current context.
		/// </summary>
		/// <returns>
		/// The current <see cref="XApplication"/> instance or <c>null</c> if an
		/// <see cref="XApplication"/> instance is not running.
		/// </returns>
		public static XApplication Instance
		{
			get { return _Instance; }
		}

		/// <summary>
		/// Starts the application loop and launches the user-interface to manipulate files.
		/// </summary>
		/// <param name="instance">An implementation of <see cref="XApplication"/>.</param>
		public static void Run(XApplication instance)
		{
			Require.NotNull(instance, "instance");

			// Only one application may run at a time; a second call is rejected before touching
			// the running instance.
			if (_Instance != null)
				throw new InvalidOperationException("An application instance is already running.");

			try
			{
				_Instance = instance;
				instance.Run();
			}
			finally
			{
				// The instance is read back and the slot cleared before disposing, so Instance is
				// already null while Dispose runs, and a new Run can start even if Dispose throws.
				var run = Instance;
				_Instance = null;

				((IDisposable)run).Dispose();
			}
		}

		void IDisposable.Dispose()
		{
			// Finalization is suppressed before disposing, so the finalizer never runs a second
			// Dispose(false) after an explicit dispose.
			GC.SuppressFinalize(this);
			Dispose(true);
		}

		~XApplication()
		{
			Dispose(false);
		}

		/// <summary>
		/// Releases any resources associated with and owned by this object.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}

		private void Run()
		{
			// The workspace handler is set before the event loop starts, so documents opened from
			// the command line already get their windows from this instance.
			DocWorkspace.SetHandler(Instance);

			RegisterKeyBindings();

			XEventLoop.Current.StartEventLoop(() =>
			{
				OnEventLoopStarting();

				// Mac only: set the menu bar we specified.
				if (Platform.OS == PlatformOS.Mac)
					BuildMenuBar(XMenuBar.DesktopMenuBar, null);

				// Track the active window until a dialog that shows at least one document
				// window becomes active, then report it as the first displayed document
				// on the next event loop iteration.
				XWindow.ActiveWindowChannel()
					.Where(w => NullSafe.IfNotNull(w as XDialog, d => d.DocWindowChannel().Any(), Channel.False))
					.Subscribe(optEnumerator =>
				{
					bool hasLatest;
					XDialog dialog = optEnumerator.GetLatest(out hasLatest) as XDialog;

					// If we have a dialog that has opened at least one document, then that is
					// the one that should provide the default menu bar for the rest of the app.
					if (hasLatest && dialog != null)
					{
						// Deferred to the next loop iteration so the dialog finishes activating
						// before subclasses react to it.
						XEventLoop.Current.ScheduleCallback(() =>
							OnFirstDocumentDisplayed(dialog)
						);

						// Cancelling stops the subscription, so OnFirstDocumentDisplayed is called
						// at most once.
						optEnumerator.Cancel();
					}
				});

				// Called after the subscription is in place, so the first document opened from the
				// command line is still seen.
				OnEventLoopStarted();
			});
		}

		/// <summary>
		/// Gets called when the first document window is displayed.
		/// </summary>
		/// <param name="dialog">
		/// Specifies the dialog that is showing the first document window.  This
		/// same dialog becomes the default main menu for all other dialogs.
		/// </param>
		protected virtual void OnFirstDocumentDisplayed(XDialog dialog)
		{
		}

		/// <summary>
		/// Schedules the specified <paramref name="perform"/> action so it will be executed
		/// after the specified number of <paramref name="seconds"/>, always waiting at least
		/// that amount of time after the completion of a key-input so it will run in the
		/// user-interface thread.  Having it run in the user-interface thread is critical
		/// since usually the caller is doing UI work.
		/// </summary>
		/// <param name="dialog">
		/// Specifies the dialog to monitor for key input and whether it is active.
		/// </param>
		/// <param name="seconds">
		/// Specifies the number of seconds without key input to wait.
		/// </param>
		/// <param name="perform">
		/// Specifies the action to run.
		/// </param>
		protected static void ScheduleAfterNoKeyInput(XDialog dialog, int seconds, Action perform)
		{
			Require.NotNull(dialog, "dialog");
			Require.InRange(seconds, seconds >= 0, "seconds");

			// AutoReset is false, so the timer fires once per start; each key press restarts the
			// full wait through Reset. The interval never drops below 20 ms, so zero seconds still
			// waits 20 ms; for example 3 seconds gives 3000 ms.
			var timer = new SynchronizedTimer
			{
				AutoReset = false,
				Interval = Math.Max(seconds * 1000, 20)
			};

			timer.Elapsed += (a, b) =>
			{
				// If the dialog gets closed before the timer expires, the action is skipped.
				if (dialog.IsShown())
				{
					// The action is taken and cleared before it runs, so if Elapsed fires again
					// the stored action is already null and nothing is performed twice.
					var p = perform;
					perform = null;
					p();
				}
			};

			XKeyEventHandler handler = (s, e) => timer.Reset();

			// Key input is watched and the timer runs only while the dialog is activated;
			// deactivating stops the timer and detaches the key handler, so time spent inactive
			// does not count toward the wait.
			var unpatch = Channel.Create(
				() => dialog.IsActivated,
				e => dialog.IsActivatedChanged += e,
				e => dialog.IsActivatedChanged -= e
			)
				.ApplyPatchWhenTrue(
					() =>
					{
						dialog.PreviewKeyDown += handler;
						timer.Start();
					},
					() =>
					{
						timer.Stop();
						dialog.PreviewKeyDown -= handler;
					}
				);

			// Added after the perform handler, so the action runs before the activation patch is
			// removed and the key handler detached.
			timer.Elapsed += (a, b) => unpatch();

			// Started here as well as by the patch, so the wait begins even if the dialog is not
			// activated yet.
			timer.Start();
		}

		/// <summary>
		/// Allows subclasses to register any key bindings when the setup and ready the application.
		/// </summary>
		protected virtual void RegisterKeyBindings()
		{
		}

		/// <summary>
		/// Gets called after the user-interface thread has started, but before application initialization has occured.
		/// </summary>
		protected virtual void OnEventLoopStarting()
		{
		}

		/// <summary>
		/// Subclasses may override to customize the standard mebu bar after the menu is created.
		/// </summary>
		/// <param name="menuBar">Not <c>null</c>.</param>
		/// <param name="forDialog">
		/// Either <c>null</c> when <paramref name="menuBar"/> is the desktop menu bar
		/// (<see cref="XMenuBar.DesktopMenuBar"/>), which is shared between all the dialogs
		/// in the application, or the dialog that the menu bar is being built for.
		/// </param>
		protected virtual void BuildMenuBar(XMenuBar menuBar, XDialog forDialog)
		{
		}

		/// <summary>
		/// Opens documents specified on the command line.  Subclasses should normally call the
		/// base implementation.
		/// </summary>
		protected virtual async void OnEventLoopStarted()
		{
			await OpenCommandLineDocuments();
		}

		/// <summary>
		/// Opens the documents specified as arguments on the command line, using the <see cref="DocWorkspace"/>'s
		/// <see cref="DocWorkspace.OpenTabsOrNew(string[])"/> method with
		/// <see cref="AppInstance.UnnamedArgumentsAsFullPaths()"/>.
		/// </summary>
		protected async Task OpenCommandLineDocuments()
		{
			await DocWorkspace.Instance.OpenTabsOrNew(AppInstance.UnnamedArgumentsAsFullPaths().ToArray());
		}

		/// <summary>
		/// Gets the file types supported by the currently running application.
		/// </summary>
		public IReadOnlyList<DocFileType> FileTypes
		{
			get { return _FileTypes; }
		}
		private List<DocFileType> _FileTypes = new List<DocFileType>();

		/// <summary>
		/// Adds a file type supported by the currently running application.
		/// </summary>
		/// <param name="fileType">Specifies the file type to add.  Must not be <c>null</c>.</param>
		public void AddFileType(DocFileType fileType)
		{
			Require.NotNull(fileType, "fileType");

			// Duplicates are ignored, so adding the same type twice leaves one entry.
			if (!_FileTypes.Contains(fileType))
				_FileTypes.Add(fileType);
		}

		IDocUIWindow IDocWorkspaceHandler.CreateUIWindow(DocFileType fileType)
		{
			XDialog dialog = CreateDialogForFileType(fileType);

			// Menubar is set via MenuBar property on every platform except Mac.
			if (Platform.OS != PlatformOS.Mac)
			{
				var menu = new XMenuBar();
				BuildMenuBar(menu, dialog);
				dialog.MenuBar = menu;
			}

			return dialog;
		}

		/// <summary>
		/// Gets an <see cref="XView"/> to be used when a modal UI needs to be presented for an <see cref="IDocWindow"/>
		/// or an <see cref="IDocUITab"/>.
		/// </summary>
		/// <param name="sender">Specifies the <see cref="IDocWindow"/> or <see cref="IDocUITab"/> that is raising the alert.</param>
		/// <returns>What <see cref="XView"/> the caller is performing a UI function on behalf of, or <c>null</c> if unknown.</returns>
		protected XView GetModalViewForSender(object sender)
		{
			if (sender is DocWindow)
				return (sender as DocWindow).UIWindow as XView;
			else if (sender is DocTab)
				return NullSafe.IfNotNull((sender as DocTab).UITab as XTabBarButton, tbb => tbb.ChildView);
			
			// Someone else is raising an alert.
			return null;
		}

		Task IDocWorkspaceHandler.OnShowAlert(object sender, DocAlertEventArgs e)
		{
			return OnShowAlert(sender, e);
		}

		/// <summary>
		/// Gets called when a message the user needs to see arrives from the model layer or <see cref="IDocUIWindow"/>s,
		/// informing the user of an operation that could fail or be good for them to know.  Displays a window with the
		/// message and result actions.
		/// </summary>
		protected virtual async Task OnShowAlert(object sender, DocAlertEventArgs e)
		{
			// Find what UI controller is commanding an alert be shown.
			XView parentView = GetModalViewForSender(sender);

			XAlertTemplate template = null;

			// UnsafeResult marks the button that loses changes; DefaultResult is Cancel so the
			// default action keeps the document.
			if (e.AlertMessage == DocAlertMessage.AskToSave)
			{
				template = new XAlertTemplate
				{
					Buttons = XDialogButtons.YesNoCancel,
					ButtonText = new[] { "Save", "Don't Save", "Cancel" },
					Title = "Document Has Changed",
					Message = "Do you want to save the changes you made in the document \"" + e.Uri.RemoveFragment().ToStringOrLocalPath() + "\"?",
					Content = "Your changes will be lost if you don't save them.",
					Icon = XAlertIcon.Question,
					UnsafeResult = XDialogResult.No,
					DefaultResult = XDialogResult.Cancel
				};
			}
			else if (e.AlertMessage == DocAlertMessage.AskToDiscardChanges)
			{
				template = new XAlertTemplate
				{
					Buttons = XDialogButtons.OKCancel,
					ButtonText = new[] { "Discard Changes", "Cancel" },
					Title = "Document Has Changed",
					Message = "Do you want to discard the changes you made in the document \"" + e.Uri.RemoveFragment().ToStringOrLocalPath() + "\"?",
					Content = "Your changes will be lost if you discard them.",
					Icon = XAlertIcon.Question,
					UnsafeResult = XDialogResult.OK,
					DefaultResult = XDialogResult.Cancel
				};
			}
			else if (e.AlertMessage == DocAlertMessage.DocumentNotOpenedError)
			{
				template = new XAlertTemplate
				{
					Buttons = XDialogButtons.OK,
					Title = "Document Not Opened",
					Message = "The file \"" + e.Uri.GetFileName() + "\" could not be opened.",
					Content = e.Error.Message,
					Icon = XAlertIcon.Warning,
					DefaultResult = XDialogResult.OK
				};
			}
			else if (e.AlertMessage == DocAlertMessage.DocumentNotSavedError)
			{
				template = new XAlertTemplate
				{
					Buttons = XDialogButtons.OK,
					Title = "Document Not Saved",
					Message = "The file \"" + e.Uri.GetFileName() + "\" could not be saved.",
					Content = e.Error.Message,
					Icon = XAlertIcon.Warning,
					DefaultResult = XDialogResult.OK
				};
			}
			else if (e.AlertMessage == DocAlertMessage.DocumentNewerStateAlreadyOpen)
			{
				template = new XAlertTemplate
				{
					Buttons = XDialogButtons.OKCancel,
					ButtonText = new[] { "Save", "Cancel" },
					Title = "Document Already Open",
					Message = "\"" + e.Uri + "\" is already open in another window.  Do you still want to save to this location?",
					Content = "If you save here, you will then need to save the overwritten document to another location or it will be lost.",
					Icon = XAlertIcon.Warning,
					UnsafeResult = XDialogResult.Yes,
					DefaultResult = XDialogResult.Cancel
				};
			}

			// An unrecognized alert message shows nothing and leaves DialogResult unchanged.
			if (template != null)
				e.DialogResult = (DocDialogResult)await XAlert.Show(parentView, template);
		}

		//------------------------------------------
		//
		// OnShowOpenDialog, OnShowSaveDialog
		//
		//------------------------------------------

		private XFileDialog CreateFileDialogForDocument(string title, DocDialogEventArgs e)
		{
			return new XFileDialog
			{
				Title = title,
				FileTypes = e.FileTypes.ToArray(),
				FileName = e.Uri.IsFileWithValidPath() ? e.Uri.LocalPath : e.Uri.GetFileName(),
				ShowAsSheet = true
			};
		}

		Task IDocWorkspaceHandler.OnShowOpenDialog(object sender, DocDialogEventArgs e)
		{
			return OnShowOpenDialog(sender, e);
		}

		/// <summary>
		/// Gets called when the model layer needs a handler to user-interface for locating a file on the user's machine.
		/// Displays an <see cref="XFileDialog"/> electing an item from the file system.
		/// </summary>
		protected virtual async Task OnShowOpenDialog(object sender, DocDialogEventArgs e)
		{
			XView parentDialog = GetModalViewForSender(sender);

			using (var dialog = CreateFileDialogForDocument("Open", e))
			{
				// Do the UI on the next run loop iteration in case our caller needs to be
				// running and then waiting for this method to return to do the next UI action
				// after we leave.
				await Task.Yield();

				bool show = await dialog.ShowOpen(parentDialog);

				if (show)
				{
					Uri uri;
					// An input that isn't an absolute URI still reports OK but sets Uri to null,
					// so callers must check Uri.
					e.Uri = Uri.TryCreate(dialog.FileName, UriKind.Absolute, out uri) ? uri : null;
					e.DialogResult = DocDialogResult.OK;
				}
				else
				{
					e.DialogResult = DocDialogResult.Cancel;
				}
			}
		}

		Task IDocWorkspaceHandler.OnShowOpenUrlDialog(object sender, DocDialogEventArgs e)
		{
			return OnShowOpenUrlDialog(sender, e);
		}

		/// <summary>
		/// Gets called when the model layer needs a handler to user-interface for locating a URL on the user's machine.
		/// Displays a window that lets the user type a URL.
		/// </summary>
		protected virtual async Task OnShowOpenUrlDialog(object sender, DocDialogEventArgs e)
		{
			XDialog parentDialog = GetModalViewForSender(sender)?.Window as XDialog;

			XAlertTemplate template = null;

			template = new XAlertTemplate
			{
				Icon = XAlertIcon.Download,
				Title = "Open URL",
				Content = "Enter the URL of a document and " + AppInfo.ProductName + " will open it for you.            ",
				Buttons = XDialogButtons.OKCancel,
				DefaultResult = XDialogResult.OK,
				ButtonText = new[] { "Open" },
				FieldLabels = new[] { "URL:" },
				FieldText = new[] { e.Uri.ToStringEscaped() },
				OnAlertClosing = async (view, dialogResult) =>
				{
					if (dialogResult == XDialogResult.OK)
					{
						// Parse the user's input string.
						string userInput = (template.FieldText.FirstOrDefault() ?? "").Trim();

						// Assume "http://" if no well-known scheme is provided.
						if (!Regex.IsMatch(userInput, @"^([A-Za-z]+:|/|\\)"))
							userInput = "http://" + userInput;

						Uri uri;
						Uri validUri = Uri.TryCreate(userInput, UriKind.Absolute, out uri) ? uri : null;

						if (validUri == null)
						{
							await XAlert.Show(view, new XAlertTemplate
							{
								Title = "URL Required",
								Message = (userInput.Length == 0)
									? "Please enter a URL to open."
									: "The URI \"" + userInput + "\" cannot be opened.",
								Buttons = XDialogButtons.OK,
								Icon = XAlertIcon.Error
							});

							var field = view.FieldViews.FirstOrDefault() as XTextField;
							field.Focus();
							field.SelectAll();

							// Returning false with result None keeps the URL window open with the
							// text selected so the user can correct it.
							view.DialogResult = XDialogResult.None;
							return false;
						}

						// Uri is replaced only on OK with a parsed value; on Cancel it keeps the
						// value passed in.
						e.Uri = validUri;
					}

					return true;
				}
			};

			e.DialogResult = (DocDialogResult)await XAlert.Show(parentDialog, template);
		}

		Task IDocWorkspaceHandler.OnShowSaveDialog(object sender, DocSaveDialogEventArgs e)
		{
			return OnShowSaveDialog(sender, e);
		}

		/// <summary>
		/// Gets called when the model layer needs a handler to user-interface for getting a new file location on the user's
		/// machine.
		/// Displays an <see cref="XFileDialog"/> electing an item from the file system.
		/// </summary>
		protected virtual async Task OnShowSaveDialog(object sender, DocSaveDialogEventArgs e)
		{
			XView parentDialog = GetModalViewForSender(sender);

			using (var dialog = CreateFileDialogForDocument("Save", e))
			{
				// Do the UI on the next run loop iteration in case our caller needs to be
				// running and then waiting for this method to return to do the next UI action
				// after we leave.
				await Task.Yield();

				bool show = await dialog.ShowSave(parentDialog);

				if (show)
				{
					// Unlike the open dialog, this constructor throws when the file name is not a
					// valid absolute URI.
					e.Uri = new Uri(dialog.FileName);
					e.DialogResult = DocDialogResult.OK;
				}
				else
				{
					e.DialogResult = DocDialogResult.Cancel;
				}
			}
		}

		Task IDocWorkspaceHandler.OnShowFileBrowser(object sender, DocFileBrowserEventArgs e)
		{
			return OnShowFileBrowser(sender, e);
		}

		/// <summary>
		/// Gets called when the model layer needs a handler to user-interface for showing file browser,
		/// typically within the window that initiated this method.  Does nothing unless overridden.
		/// </summary>
		protected virtual Task OnShowFileBrowser(object sender, DocFileBrowserEventArgs e)
		{
			// This means that not handling this event is a no-op.
			return Task.FromResult(0);
		}

		IEnumerable<Delegate> IResponder.GetMessageHandlers(MessageSignature signature)
		{
			return Responder.ReflectMessageHandlers(this, signature);
		}

		IResponder IResponder.NextResponder
		{
			// This is the end of the responder chain; there is no responder after the application.
			get { return null; }
		}

		//------------------------------------------
		//
		// MENU ACTIONS
		//
		//------------------------------------------

		/// <summary>
		/// Gets whether a call to <see cref="MinimizeAll"/> would have any effect.
		/// </summary>
		/// <returns><c>true</c> if at least one <see cref="XWindow.TopLevelWindows"/>
		/// can be minimized.</returns>
		public virtual bool CanMinimizeAll()
		{
			return XWindow.TopLevelWindows
				.OfType<XDialog>()
				.Any(d => d.CanMinimize());
		}

		/// <summary>
		/// Minimizes all <see cref="XWindow.TopLevelWindows"/> that can be Minimized if
		/// <see cref="CanMinimizeAll"/> returns <c>true</c>.
		/// </summary>
		public virtual bool MinimizeAll()
		{
			// Windows are acted on only when at least one can be minimized; the return value tells
			// the menu whether anything happened.
			if (CanMinimizeAll())
			{
				XWindow
					.TopLevelWindows
					.OfType<XDialog>()
					.ForEach(d => d.Minimize());

				return true;
			}

			return false;
		}

		/// <summary>
		/// Gets whether a call to <see cref="ZoomAll"/> would have any effect.
		/// </summary>
		/// <returns><c>true</c> if at least one <see cref="XWindow.TopLevelWindows"/>
		/// can be zoomed.</returns>
		public virtual bool CanZoomAll()
		{
			return XWindow.TopLevelWindows
				.OfType<XDialog>()
				.Any(d => d.CanZoom());
		}

		/// <summary>
		/// Zooms all <see cref="XWindow.TopLevelWindows"/> that can be zoomed if
		/// <see cref="CanZoomAll"/> returns <c>true</c>.
		/// </summary>
		public virtual bool ZoomAll()
		{
			// As with MinimizeAll, the return value reports whether zooming was attempted.
			if (CanZoomAll())
			{
				XWindow
					.TopLevelWindows
					.OfType<XDialog>()
					.ForEach(d => d.Zoom());

				return true;
			}

			return false;
		}

		/// <summary>
		/// Gets whether a call to <see cref="BringAllToFront"/> would have any effect.
		/// </summary>
		/// <returns><c>true</c> if <see cref="BringAllToFront"/> is supported.</returns>
		public virtual bool CanBringAllToFront()
		{
			return XPlatform.Current.CanBringAllToFront();
		}

		/// <summary>
		/// Brings all open windows of the application to the front.
		/// </summary>
		[Command]
		public virtual bool BringAllToFront()
		{
			return XPlatform.Current.BringAllToFront();
		}

		/// <summary>
		/// Returns <c>false</c> to suppress Help > "About" menu by default.  Subclasses
		/// should override to change this.
		/// </summary>
		public virtual bool CanShowAbout()
		{
			return false;
		}

		/// <summary>
		/// Does nothing by default.  Subclasses should override to customize this behavior.
		/// </summary>
		[Command]
		public virtual bool ShowAbout()
		{
			return false;
		}

		/// <summary>
		/// Returns <c>false</c> to suppress Edit > "Preferences..." menu by default.  Subclasses
		/// should override to change this.
		/// </summary>
		public virtual bool CanShowPreferences()
		{
			return false;
		}

		/// <summary>
		/// Does nothing by default.  If you allow <see cref="CanShowPreferences"/> to return
		/// <c>true</c>, you should override this to show your preferences user-interface.
		/// </summary>
		[Command]
		public virtual bool ShowPreferences()
		{
			return false;
		}
	}
}
