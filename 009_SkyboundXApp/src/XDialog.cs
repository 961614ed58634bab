/*
 * XDialog is a top-level window that keeps a menu bar, title, accept and cancel buttons, a start
 * position and a map from views to hosted native controls, and passes most work to the native
 * window cast as IXNativeDialog. Show and ShowWithoutActivating place and show top-level dialogs,
 * while ShowModal returns a task that completes from DialogResult when ViewClosed fires.
 * ShowModalOverride sets the modal flag and parent before placing the window, and undoes both on
 * close. Attaching a DocWindow hooks a save-changes prompt into ViewClosing, and static members
 * expose the active document dialog as channels and responders.
 */
using System;
using System.Linq;
using Skybound.Selective;
using System.Collections.Generic;
using System.Runtime;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Skybound.Selective.Hierarchy;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive;

namespace Skybound.XApp
{
	public class XDialog : XWindow, IDocUIWindow, IXDialogView
	{
		/// <summary>
		/// Key for this event's handler in the shared Events list.
		/// </summary>
		private static readonly object MenuBarChangedEvent = new object();
		private XMenuBar _MenuBar;

		public XMenuBar MenuBar
		{
			get { return _MenuBar; }
			set
			{
				if (_MenuBar != value)
				{
					// The check runs before anything changes, so a throw leaves the current bar
					// attached; reassigning the same bar is skipped by the equality test above.
					if (value != null && value.ParentView != null)
						throw new InvalidOperationException("This XMenuBar cannot be assigned because it already has a ParentView assigned.");

					if (_MenuBar != null)
						_MenuBar.SetParentView(null);

					_MenuBar = value;
					if (value != null)
						value.SetParentView(this);

					// Raised only after the old bar is detached and the new one attached.
					OnMenuBarChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler MenuBarChanged
		{
			add { Events.AddHandler(MenuBarChangedEvent, value); }
			remove { Events.RemoveHandler(MenuBarChangedEvent, value); }
		}

		protected virtual void OnMenuBarChanged(EventArgs e)
		{
			var handler = Events[MenuBarChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		protected override bool PerformKeyEquivalent(KeyEquivalent keyEquivalent)
		{
			// Searches the menu bar and its descendants for the first XMenuItem with this key
			// equivalent; with no menu bar or no match it falls through to the base handling.
			var match = NullSafe.IfNotNull(MenuBar, bar => bar.DescendantNodesAndSelf().OfType<XMenuItem>().FirstOrDefault(m => m.DisplayProperties.KeyEquivalent == keyEquivalent));
			if (match != null)
			{
				match.PerformClick();
				return true;
			}
			else
				return base.PerformKeyEquivalent(keyEquivalent);
		}

		/// <summary>
		/// All constructors chain to the three-argument one, which always passes
		/// XWindowInputKind.Accept.
		/// </summary>
		public XDialog()
			: this(XWindowDecorations.StandardResizeableDialog, XWindowSurfaceKind.Opaque)
		{ }

		public XDialog(XWindowDecorations decorations)
			: this(decorations, XWindowSurfaceKind.Opaque)
		{ }

		public XDialog(XWindowDecorations decorations, XWindowSurfaceKind surfaceKind)
			: base(decorations, XWindowInputKind.Accept, surfaceKind)
		{
		}

		[Browsable(false)]
		public IXNativeDialog NativeDialog
		{
			// Null if the native window is not an IXNativeDialog; members that call through
			// NativeDialog require that it is.
			get { return NativeWindow as IXNativeDialog; }
		}

		/// <summary>
		/// Filled and emptied by SetNativeControl; read when repositioning guests and when a native
		/// guest gets focus.
		/// </summary>
		private Dictionary<XView, object> NativeControlMap = new Dictionary<XView, object>();

		private static readonly object TitleChangedEvent = new object();
		private string _Title;

		[Description("The text displayed in the window title bar.")]
		[Category("Appearance")]
		public string Title
		{
			// The getter turns null into an empty string but the setter compares the raw field, so
			// setting "" on an unset title still counts as a change.
			get { return _Title ?? ""; }
			set
			{
				if (_Title != value)
				{
					_Title = value;
					NativeDialog.SetTitle(value);
					OnTitleChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler TitleChanged
		{
			add { Events.AddHandler(TitleChangedEvent, value); }
			remove { Events.RemoveHandler(TitleChangedEvent, value); }
		}

		protected virtual void OnTitleChanged(EventArgs e)
		{
			var handler = Events[TitleChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		public void Show()
		{
			// Only dialogs without a ParentWindow can be shown this way.
			if (ParentWindow != null)
				throw new InvalidOperationException();

			// A dialog already shown is not moved or announced again; instead the deepest modal
			// dialog it owns, or itself, is brought up and activated.
			if (IsShown(this))
				(DeepestModalOwnedWindow ?? this).NativeDialog.Show(null, true);
			else
			{
				SetLocationForStartPosition();
				NativeDialog.Show(null, true);
				RaiseWindowShown(this);
			}
		}

		public XDialog DeepestModalOwnedWindow
		{
			get
			{
				// Recursively expands this dialog into the modal XDialogs it owns and returns the
				// last one produced; Show treats null as this dialog.
				return EnumerableEx.CreateManyRecursive(this, dialog => dialog != null, dialog => dialog.OwnedWindows.OfType<XDialog>().Where(owned => owned.IsModal)).LastOrDefault();
			}
		}

		public void ShowWithoutActivating()
		{
			if (ParentWindow != null)
				throw new InvalidOperationException();

			// Unlike Show, a dialog already shown is left alone, and false is passed so it is not
			// activated.
			if (!IsShown(this))
			{
				SetLocationForStartPosition();
				NativeDialog.Show(null, false);
				RaiseWindowShown(this);
			}
		}

		public Task<XDialogResult> ShowModal(XDialog modalParent, IXDialogView resultView = null)
		{
			var future = new TaskCompletionSource<XDialogResult>();

			EventHandler viewClosedHandler = null;
			// The handler removes itself so it runs once; the result comes from resultView when
			// one is given, otherwise from this dialog.
			viewClosedHandler = (a, b) =>
			{
				ViewClosed -= viewClosedHandler;
				future.TrySetResult((resultView ?? this).DialogResult);
			};
			ViewClosed += viewClosedHandler;

			// A minimized parent is restored before the modal child is shown.
			if (modalParent != null && modalParent.WindowState == XWindowState.Minimized)
				modalParent.Restore();

			base.ShowModal((XView)modalParent);

			return future.Task;
		}

		protected override void ShowModalOverride(XView modalParent, bool noAnimation, Action<bool> onComplete)
		{
			// Requires a dialog not yet shown or parented, and a modalParent whose Window is an
			// XDialog.
			if (ParentWindow != null || IsShown(this))
				throw new InvalidOperationException();

			var parentDialog = modalParent == null ? null : modalParent.Window as XDialog;
			if (parentDialog == null)
				throw new ArgumentException("modalParent");

			// Modal flag and parent must be set before SetLocationForStartPosition, since
			// GetStartPosition picks CenterParent for modal dialogs and centering reads
			// ParentWindow.
			SetIsModal(true);
			SetParentWindowOverride(parentDialog);
			if (parentDialog != null)
				ModalParent = parentDialog;

			// Captured before showing; the deferred callback gives that window a mouse move at
			// (-1, -1) and then raises WindowShown.
			var originalActive = XWindow.ActiveWindow;
			XEventLoop.Current.ScheduleCallback(() =>
			{
				if (originalActive != null)
					originalActive.ProcessMouseEvent(XVisual.MouseMoveEvent, new Point32(-1, -1), XMouseButtons.None, Point32.Empty, KeyModifiers.None);

				RaiseWindowShown(this);
			});
			SetLocationForStartPosition();

			EventHandler viewClosedHandler = null;
			// On close the modal flag, parent window and ModalParent are cleared, and the handler
			// detaches itself.
			viewClosedHandler = (a, b) =>
			{
				ViewClosed -= viewClosedHandler;
				SetIsModal(false);
				SetParentWindowOverride(null);
				if (parentDialog != null)
					ModalParent = null;
			};
			ViewClosed += viewClosedHandler;

			NativeDialog.Show(modalParent == null ? null : parentDialog.NativeDialog, true);
		}

		public XDialog ActiveModalChild
		{
			get
			{
				// Walks up from the active window through ParentWindow until it finds the dialog
				// whose parent is this one. Example: this → B → C with C active: C's parent is B,
				// so active becomes B, whose parent is this, and B is returned. Null when the
				// active window is not a modal XDialog, is this dialog, or its chain never reaches
				// this dialog.
				var active = XWindow.ActiveWindow as XDialog;
				if (active == null || !active.IsModal || active == this)
					return null;
				else
				{
					do
					{
						if (active.ParentWindow == this)
							return active;
						else
							active = active.ParentWindow as XDialog;
					} while (active != null);
				}

				return null;
			}
		}

		bool IDocUIWindow.HasModalDialog
		{
			get { return ActiveModalChild != null; }
		}

		private XWindowStartPosition _StartPosition;

		[DefaultValue(XWindowStartPosition.Automatic)]
		[Category("Behavior")]
		public XWindowStartPosition StartPosition
		{
			get { return _StartPosition; }
			set { _StartPosition = value; }
		}

		public virtual XWindowStartPosition GetStartPosition()
		{
			// Automatic resolves to CenterParent for modal dialogs, to CenterScreen when there are
			// no top-level windows and the location is still the origin, and otherwise to Manual,
			// which keeps the current location.
			if (StartPosition == XWindowStartPosition.Automatic)
			{
				if (IsModal)
					return XWindowStartPosition.CenterParent;
				else if (TopLevelWindows.Count == 0 && OffsetLocation == Point32.Empty)
					return XWindowStartPosition.CenterScreen;
				else
					return XWindowStartPosition.Manual;
			}
			else
				return _StartPosition;
		}

		private void SetLocationForStartPosition()
		{
			var startPosition = GetStartPosition();
			// Centers on the parent with integer halving: parent at (100, 50) sized 800×600 and a
			// 400×300 dialog give (300, 200).
			if (startPosition == XWindowStartPosition.CenterParent && ParentWindow != null)
				OffsetLocation = new Point32(ParentWindow.OffsetLeft + (ParentWindow.Width - this.Width) / 2, ParentWindow.OffsetTop + (ParentWindow.Height - this.Height) / 2);
			else if (startPosition == XWindowStartPosition.CenterScreen || startPosition == XWindowStartPosition.CenterParent)
			{
				// CenterScreen, or CenterParent without a parent, uses the parent's screen or else
				// the mouse's or primary screen; edge extents are taken off the size before
				// halving. Manual changes nothing.
				var screen = XScreen.FromWindow(ParentWindow) ?? XScreen.FromMouseLocationOrPrimary();
				OffsetLocation = screen.WorkingArea.CenterPoint - (Size - NativeDialog.EdgeExtents.Size) / 2;
			}
		}

		public override void RepositionNativeGuests()
		{
			// Iterates a copy so the map can change during the native calls; only views still in
			// this window with a native guest are moved.
			foreach (var pair in NativeControlMap.ToArray())
			{
				if (pair.Key.Window == this && pair.Key.NativeGuest != null)
				{
					var bounds = pair.Key.WindowBounds;
					NativeDialog.UpdateNativeControl(pair.Value, true, bounds);
				}
			}
		}

		protected override void NotifyNativeGuestFocused(object nativeGuest)
		{
			// Focuses the view of the first entry whose guest matches.
			foreach (var pair in NativeControlMap.ToArray())
			{
				if (pair.Key.Window == this && pair.Key.NativeGuest == nativeGuest)
				{
					pair.Key.Focus();
					return;
				}
			}
		}

		internal void SetNativeControl(XView view, object nativeGuest)
		{
			object oldNativeGuest;
			NativeControlMap.TryGetValue(view, out oldNativeGuest);

			// A null guest removes the mapping; the old guest, if any, is hidden with an empty
			// rectangle before the new one is placed.
			if (nativeGuest == null)
				NativeControlMap.Remove(view);
			else
				NativeControlMap[view] = nativeGuest;

			var wasFocused = view != null && view.IsFocused;

			if (oldNativeGuest != null)
				NativeDialog.UpdateNativeControl(oldNativeGuest, false, Rect32.Empty);

			if (nativeGuest != null && Window != null)
			{
				// Placement waits until layout finishes; the check skips it if the view left its
				// window or its guest was replaced or removed meanwhile. Focus moves to the native
				// control only if the view was focused before and still is.
				view.PerformOnLayoutFinished(() =>
				{
					if (view.Window != null && NativeControlMap.ContainsKey(view) && NativeControlMap[view] == nativeGuest)
					{
						NativeDialog.UpdateNativeControl(nativeGuest, true, view.WindowBounds);
						if (wasFocused && view.IsFocused)
							NativeDialog.FocusNativeControl(nativeGuest, true);
					}
				});
			}
		}

		protected override bool IsWindowForMouseEvent(Point32 screenPoint)
		{
			// Hit-testing counts the native edge extents around the screen bounds as part of the
			// window.
			var bounds = ScreenBounds;
			bounds = bounds.InflateCopy(NativeDialog.EdgeExtents);
			return bounds.Contains(screenPoint);
		}

		public virtual bool CanZoom()
		{
			// Needs the maximize button; Zoom then toggles between maximized and normal.
			return CanMaximize() && CanRestore();
		}

		public virtual bool Zoom()
		{
			if (CanZoom())
			{
				if (WindowState != XWindowState.Maximized)
					return Maximize();
				else
					return Restore();
			}
			return false;
		}

		public virtual bool CanMaximize()
		{
			return (Decorations & XWindowDecorations.MaximizeButton) == XWindowDecorations.MaximizeButton;
		}

		public virtual bool Maximize()
		{
			if (CanMaximize())
			{
				NativeDialog.SetWindowState(XWindowState.Maximized);
				return true;
			}
			return false;
		}

		public virtual bool CanRestore()
		{
			// Either a minimize or a maximize button is enough.
			return (Decorations & (XWindowDecorations.MinimizeButton | XWindowDecorations.MaximizeButton)) != 0;
		}

		[Command("deminiaturize:")]
		public virtual bool Restore()
		{
			// Returns true even when nothing was done, as Minimize does, unlike Maximize.
			if (CanRestore())
				NativeDialog.SetWindowState(XWindowState.Normal);
			return true;
		}

		public virtual bool CanMinimize()
		{
			// Minimizing is refused while a modal child of this dialog is active.
			return (Decorations & XWindowDecorations.MinimizeButton) == XWindowDecorations.MinimizeButton && ActiveModalChild == null;
		}

		[Command("miniaturize:")]
		public virtual bool Minimize()
		{
			if (CanMinimize())
				NativeDialog.SetWindowState(XWindowState.Minimized);
			return true;
		}

		public bool CanToggleFullScreen()
		{
			return (Decorations & XWindowDecorations.FullScreenCapable) == XWindowDecorations.FullScreenCapable;
		}

		public CheckState ToggleFullScreenCheckState
		{
			get
			{
				// Clear whenever the window cannot go full screen, whatever IsFullScreen says.
				if ((Decorations & XWindowDecorations.FullScreenCapable) != XWindowDecorations.FullScreenCapable)
					return CheckState.Clear;
				else
					return IsFullScreen ? CheckState.Set : CheckState.Clear;
			}
		}

		[Command]
		public bool ToggleFullScreen()
		{
			if (CanToggleFullScreen())
			{
				NativeDialog.ToggleFullScreen();
				return true;
			}
			return false;
		}

		private static readonly object DocWindowProperty = new object();
		private static readonly object DocWindowChangedEvent = new object();

		public DocWindow DocWindow
		{
			// Stored in the property store with a null default; set only through IDocUIWindow.
			get { return GetProperty<DocWindow>(DocWindowProperty, null); }
		}

		DocWindow IDocUIWindow.DocWindow
		{
			get { return DocWindow; }
			set
			{
				var oldValue = DocWindow;
				if (SetProperty<DocWindow>(DocWindowProperty, value, null))
				{
					// The close prompt is subscribed on null → value and removed on value → null,
					// so swapping one DocWindow for another keeps a single subscription.
					if (oldValue == null && value != null)
						ViewClosing += XDialog_ViewClosing;
					else if (oldValue != null && value == null)
						ViewClosing -= XDialog_ViewClosing;

					OnDocWindowChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler DocWindowChanged
		{
			add { Events.AddHandler(DocWindowChangedEvent, value); }
			remove { Events.RemoveHandler(DocWindowChangedEvent, value); }
		}

		protected virtual void OnDocWindowChanged(EventArgs e)
		{
			var handler = Events[DocWindowChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		public IChannel<DocWindow> DocWindowChannel()
		{
			// Reads the current DocWindow and follows changes through DocWindowChanged.
			return Channel.Create<DocWindow>(() => DocWindow, e => DocWindowChanged += e, e => DocWindowChanged -= e);
		}

		private async Task XDialog_ViewClosing(object sender, CancelEventArgs e)
		{
			if (this.DocWindow != null)
			{
				var cancel = e.Cancel;
				// ORs with the existing flag, so an earlier cancel stands; closing is also
				// cancelled when the save prompt returns false.
				e.Cancel = cancel | !(await this.DocWindow.SaveChangesAlertBeforeClose());
			}
		}

		IDocUITab IDocUIWindow.CreateUITab(DocFileType fileType)
		{
			return CreateDocUITab(fileType);
		}

		protected virtual IDocUITab CreateDocUITab(DocFileType fileType)
		{
			// Throws by default, as DocUITabs does; dialogs that host document tabs override both.
			throw new NotSupportedException();
		}

		IList<IDocUITab> IDocUIWindow.UITabs
		{
			get { return DocUITabs; }
		}

		protected virtual IList<IDocUITab> DocUITabs
		{
			get { throw new NotSupportedException(); }
		}

		[Command]
		public Task<bool> CloseWindow()
		{
			return Close();
		}

		public bool CanCloseWindow()
		{
			return CanClose();
		}

		public static XDialog ActiveDocumentDialog
		{
			get
			{
				// Null unless the active window is an XDialog with a DocWindow.
				return XWindow.ActiveWindow is XDialog && ((XDialog)XWindow.ActiveWindow).DocWindow != null ? (XDialog)XWindow.ActiveWindow : null;
			}
		}

		public static IChannel<XDialog> ActiveDocumentDialogChannel()
		{
			// Recomputes the active document dialog each time the active window channel emits.
			return XWindow.ActiveWindowChannel().Select(w => ActiveDocumentDialog);
		}

		/// <summary>
		/// Built with an empty delegate array and a function that yields the active document
		/// dialog's DocWindow, or null when there is none.
		/// </summary>
		private static readonly IResponder _ActiveDocWindowResponder = Responder.Create(s => new Delegate[0], () => NullSafe.IfNotNull(ActiveDocumentDialog, dialog => dialog.DocWindow));

		public static IResponder ActiveDocWindowResponder
		{
			get { return _ActiveDocWindowResponder; }
		}

		/// <summary>
		/// While the workspace has windows this yields the active dialog's DocWindow, possibly
		/// null; with no windows it yields the workspace itself.
		/// </summary>
		private static readonly IResponder _ActiveDocWindowOrWorkspaceResponder = Responder.Create(s => new Delegate[0], () => DocWorkspace.Instance.Windows.Count > 0 ? NullSafe.IfNotNull<XDialog, IResponder>(ActiveDocumentDialog, dialog => dialog.DocWindow) : DocWorkspace.Instance);

		public static IResponder ActiveDocWindowOrWorkspaceResponder
		{
			get { return _ActiveDocWindowOrWorkspaceResponder; }
		}

		private IXDialogButton _AcceptButton;
		private IXDialogButton _CancelButton;

		/// <summary>
		/// The button that Enter presses. The old and the new button both repaint, since either
		/// one's look may depend on being the default button.
		/// </summary>
		public IXDialogButton AcceptButton
		{
			get { return _AcceptButton; }
			set
			{
				if (_AcceptButton != value)
				{
					if (_AcceptButton != null)
						_AcceptButton.RequestRepaint();
					_AcceptButton = value;
					if (_AcceptButton != null)
						_AcceptButton.RequestRepaint();
				}
			}
		}

		public IXDialogButton CancelButton
		{
			get { return _CancelButton; }
			// Unlike AcceptButton, setting this requests no repaint.
			set { _CancelButton = value; }
		}

		[Browsable(false)]
		public XDialogResult DialogResult { get; set; }
	}

	/// <summary>
	/// Adds no members; ShowModal accepts any such view as the source of the result.
	/// </summary>
	public interface IXDialogView : IXWindowView
	{
	}
}
