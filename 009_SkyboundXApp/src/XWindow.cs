using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective;
using Skybound.Selective.Hierarchy;

namespace Skybound.XApp
{
	/// <summary>
	/// The root of a visual tree, shown on screen through a native window that the current
	/// <see cref="XPlatform"/> creates. The window lays out its views, draws them when the native
	/// window asks, and routes the platform's mouse, key and drag input to them. Its offset bounds
	/// are its client area in screen coordinates.
	/// </summary>
	public class XWindow : XView, IXNativeWindowInterface
	{
		#region Construction

		private readonly XWindowDecorations _Decorations;
		private readonly XWindowInputKind _InputKind;
		private readonly LayoutManager _LayoutManager;

		public XWindow(XWindowDecorations decorations, XWindowInputKind inputKind, XWindowSurfaceKind surfaceKind)
		{
			_Decorations = decorations;
			_InputKind = inputKind;

			// A window is its own window, so translations treat its offset space as the screen.
			Window = this;

			_LayoutManager = new LayoutManager(this);
			_LayoutManager.BoundsChanged += LayoutManager_BoundsChanged;
		}

		public XWindowDecorations Decorations
		{
			get { return _Decorations; }
		}

		public XWindowInputKind InputKind
		{
			get { return _InputKind; }
		}

		private IXNativeWindow _NativeWindow;

		/// <summary>
		/// Created by the platform on first use, after the decorations and input kind it reads are
		/// set.
		/// </summary>
		[Browsable(false)]
		public IXNativeWindow NativeWindow
		{
			get
			{
				if (_NativeWindow == null)
					_NativeWindow = XPlatform.Current.CreateNativeWindow(this);
				return _NativeWindow;
			}
		}

		#endregion

		#region Window hierarchy

		private static readonly List<XWindow> _TopLevelWindows = new List<XWindow>();
		private readonly List<XWindow> _OwnedWindows = new List<XWindow>();
		private bool _IsShown;
		private bool _WasClosed;

		/// <summary>
		/// The shown windows that have no parent window, in the order they were shown.
		/// </summary>
		public static IReadOnlyList<XWindow> TopLevelWindows
		{
			get { return _TopLevelWindows; }
		}

		/// <summary>
		/// The shown windows whose parent window is this one.
		/// </summary>
		public IReadOnlyList<XWindow> OwnedWindows
		{
			get { return _OwnedWindows; }
		}

		public XWindow ParentWindow { get; private set; }

		/// <summary>
		/// A shown window moves to the owned list of its new parent, or to the top-level list.
		/// </summary>
		protected void SetParentWindowOverride(XWindow parentWindow)
		{
			if (ParentWindow != parentWindow)
			{
				if (_IsShown)
					WindowList(ParentWindow).Remove(this);
				ParentWindow = parentWindow;
				if (_IsShown)
					WindowList(ParentWindow).Add(this);
			}
		}

		private static List<XWindow> WindowList(XWindow parentWindow)
		{
			return parentWindow == null ? _TopLevelWindows : parentWindow._OwnedWindows;
		}

		/// <summary>
		/// Every shown window: each top-level window followed by the windows it owns, so a window
		/// comes before the windows shown above it.
		/// </summary>
		public static IEnumerable<XWindow> EnumDisplayedWindows()
		{
			var result = new List<XWindow>();
			foreach (var window in _TopLevelWindows)
				AddDisplayedWindows(window, result);
			return result;
		}

		private static void AddDisplayedWindows(XWindow window, List<XWindow> result)
		{
			result.Add(window);
			foreach (var owned in window._OwnedWindows)
				AddDisplayedWindows(owned, result);
		}

		public static bool IsShown(XWindow window)
		{
			return window != null && window._IsShown;
		}

		public bool IsShown()
		{
			return _IsShown;
		}

		public event EventHandler IsShownChanged;

		protected virtual void OnIsShownChanged(EventArgs e)
		{
			if (IsShownChanged != null)
				IsShownChanged(this, e);
		}

		public IChannel<bool> IsShownChannel()
		{
			return Channel.Create(() => IsShown(), e => IsShownChanged += e, e => IsShownChanged -= e);
		}

		/// <summary>
		/// Called by a window kind once its native window has been asked to show; the window joins
		/// the top-level list or its parent's owned windows.
		/// </summary>
		protected static void RaiseWindowShown(XWindow window)
		{
			if (window._IsShown)
				return;

			window._IsShown = true;
			window._WasClosed = false;
			WindowList(window.ParentWindow).Add(window);
			window.OnIsShownChanged(EventArgs.Empty);
		}

		public override bool CanClose()
		{
			return _IsShown;
		}

		/// <summary>
		/// Owned windows close first. A platform reports the native close through NotifyClosed;
		/// the call here covers one that does not.
		/// </summary>
		protected override void CloseOverride(bool noAnimation)
		{
			foreach (var owned in _OwnedWindows.ToArray())
				owned.CloseImmediately(noAnimation);

			NativeWindow.Hide();
			((IXNativeWindowInterface)this).NotifyClosed();
		}

		/// <summary>
		/// Closes the top-level windows one after another and stops at the first one whose closing
		/// handlers cancel; returns whether all of them closed.
		/// </summary>
		public static async Task<bool> CloseAllTopLevel()
		{
			foreach (var window in _TopLevelWindows.ToArray().Reverse())
			{
				if (IsShown(window) && !await window.Close())
					return false;
			}
			return true;
		}

		protected internal virtual void OnThemeChanged(EventArgs e)
		{
			if (_IsShown)
				RequestRepaint();
		}

		#endregion

		#region Window state

		public XWindowState WindowState { get; private set; }

		public bool IsFullScreen { get; private set; }

		public bool IsMoving { get; private set; }

		public bool IsResizing { get; private set; }

		/// <summary>
		/// Bounds set by the application are passed on to the native window, unless it was
		/// closed; bounds the native window reports come in through NotifyBoundsChanged and are
		/// not sent back. A new size lays the window's views out again, unless the size came from
		/// that layout.
		/// </summary>
		protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
		{
			if (e.Source == XBoundsChangedSource.Application && !_WasClosed)
				NativeWindow.SetBounds(OffsetBounds);

			if (e.OldBounds.Size != Size && !IsApplyingLayoutSize)
				InvalidatePosition();

			base.OnOffsetBoundsChanged(e);
		}

		protected virtual void NotifyParentWindowBoundsChanged(Rect32 oldBounds, Rect32 newBounds, bool windowStateChanged)
		{
		}

		protected virtual void NotifyParentWindowIsActivatedChanged()
		{
		}

		#endregion

		#region Activation

		private static XWindow _ActiveWindow;

		/// <summary>
		/// The window the platform reports as active; key input goes to it.
		/// </summary>
		public static XWindow ActiveWindow
		{
			get { return _ActiveWindow; }
		}

		public static event EventHandler ActiveWindowChanged;

		private static void SetActiveWindow(XWindow window)
		{
			if (_ActiveWindow != window)
			{
				_ActiveWindow = window;
				if (ActiveWindowChanged != null)
					ActiveWindowChanged(null, EventArgs.Empty);
			}
		}

		public static IChannel<XWindow> ActiveWindowChannel()
		{
			return Channel.Create(() => ActiveWindow, e => ActiveWindowChanged += e, e => ActiveWindowChanged -= e);
		}

		public bool IsActivated { get; private set; }

		public event EventHandler IsActivatedChanged;

		protected virtual void OnIsActivatedChanged(EventArgs e)
		{
			if (IsActivatedChanged != null)
				IsActivatedChanged(this, e);
		}

		public IChannel<bool> IsActivatedChannel()
		{
			return Channel.Create(() => IsActivated, e => IsActivatedChanged += e, e => IsActivatedChanged -= e);
		}

		/// <summary>
		/// Keys go to the active window, or to an overlay shown over it that holds the focus, as a
		/// text view in such an overlay shows its caret while the parent is active.
		/// </summary>
		private static XWindow KeyWindow
		{
			get
			{
				var window = ActiveWindow;
				while (window != null)
				{
					var overlay = window._OwnedWindows.LastOrDefault(w => w is XOverlay && w.InputKind == XWindowInputKind.Accept && w.FocusedView != null);
					if (overlay == null)
						break;
					window = overlay;
				}
				return window;
			}
		}

		#endregion

		#region Focus

		private XView _FocusedView;

		/// <summary>
		/// The view in this window that receives key input, or null. A view that has left the
		/// window no longer counts.
		/// </summary>
		public XView FocusedView
		{
			get { return _FocusedView != null && _FocusedView.Window == this ? _FocusedView : null; }
		}

		public event EventHandler FocusedViewChanged;

		protected virtual void OnFocusedViewChanged(EventArgs e)
		{
			if (FocusedViewChanged != null)
				FocusedViewChanged(this, e);
		}

		public IChannel<XView> FocusedViewChannel()
		{
			return Channel.Create(() => FocusedView, e => FocusedViewChanged += e, e => FocusedViewChanged -= e);
		}

		/// <summary>
		/// Moves the focus to a focusable, enabled and visible view of this window. The views that
		/// stop containing the focus get FocusLeave while the old view still holds it; then the
		/// focus moves, the views that now contain it get FocusEnter, and the views that left get
		/// FocusLeaveComplete.
		/// </summary>
		public bool Focus(XView view)
		{
			if (view == null || view.Window != this || !view.IsFocusable || !view.IsEnabled || !view.IsVisible || !view.MayTakeFocus())
				return false;

			var oldView = FocusedView;
			if (oldView == view)
				return true;

			var oldChain = oldView == null ? new List<XView>() : oldView.AncestorsAndSelf<XVisual>().OfType<XView>().ToList();
			var newChain = view.AncestorsAndSelf<XVisual>().OfType<XView>().ToList();
			var leaving = oldChain.Where(v => !newChain.Contains(v)).ToList();
			var entering = newChain.Where(v => !oldChain.Contains(v)).Reverse().ToList();

			foreach (var v in leaving)
				v.RaiseFocusLeave(EventArgs.Empty);

			_FocusedView = view;
			OnFocusedViewChanged(EventArgs.Empty);

			foreach (var v in entering)
				v.RaiseFocusEnter(EventArgs.Empty);
			foreach (var v in leaving)
				v.RaiseFocusLeaveComplete(EventArgs.Empty);

			return true;
		}

		/// <summary>
		/// The command target for menu items and buttons that name no responder: the focused view
		/// of the active window, or the window itself, and on up through their parents.
		/// </summary>
		private static readonly IResponder _FocusedViewResponder = Responder.Create(s => new Delegate[0], () => NullSafe.IfNotNull<XWindow, IResponder>(KeyWindow, w => (IResponder)w.FocusedView ?? w));

		public static IResponder FocusedViewResponder
		{
			get { return _FocusedViewResponder; }
		}

		#endregion

		#region Layout

		public LayoutManager LayoutManager
		{
			get { return _LayoutManager; }
		}

		private bool IsApplyingLayoutSize;

		/// <summary>
		/// Gives each view the bounds the layout found for it. The window's own place is its place
		/// on screen, so only its size is taken.
		/// </summary>
		private void LayoutManager_BoundsChanged(object sender, LayoutBoundsChangedEventArgs e)
		{
			foreach (var pair in e.CellBounds)
			{
				var view = pair.Key as XView;
				if (view == this)
				{
					IsApplyingLayoutSize = true;
					try
					{
						SetOffsetBounds(pair.Value, RectComponents.Width | RectComponents.Height);
					}
					finally
					{
						IsApplyingLayoutSize = false;
					}
				}
				else if (view != null && view.Window == this)
				{
					view.SetOffsetBounds(pair.Value, RectComponents.All);
				}
			}
		}

		#endregion

		#region Event routing

		/// <summary>
		/// Sends an event down from the window to the target in the preview phase, to the target
		/// in the process phase, and back up to the window in the review phase. One argument
		/// object travels the whole way, so Target stays the original target and a handler sees
		/// what the others marked Handled.
		/// </summary>
		private static bool RaiseInPhases(XVisual target, XEvent eventId, XReviewEventArgs e)
		{
			var chain = target.AncestorsAndSelf<XVisual>().ToList();

			e.Phase = XEventPhase.Preview;
			for (int i = chain.Count - 1; i >= 0; i--)
				chain[i].RaiseEvent(eventId, e);

			e.Phase = XEventPhase.Process;
			target.RaiseEvent(eventId, e);

			e.Phase = XEventPhase.Review;
			foreach (var visual in chain)
				visual.RaiseEvent(eventId, e);

			return e.Handled;
		}

		#endregion

		#region Keyboard

		/// <summary>
		/// The modifier keys as the last key event reported them.
		/// </summary>
		public static KeyModifiers KeyModifiers { get; private set; }

		private static XKeyEventArgs LastKeyEvent;

		/// <summary>
		/// Returns whether the toolkit used the key, so the platform leaves it alone.
		/// </summary>
		public static bool SendKeyDownEvent(Key key, KeyModifiers keyModifiers, char keyChar, bool resetRepeatCount)
		{
			KeyModifiers = keyModifiers;
			var window = KeyWindow;
			return window != null && window.ProcessKeyEvent(XView.KeyDownEvent, key, keyModifiers, keyChar, resetRepeatCount);
		}

		public static bool SendKeyUpEvent(Key key, KeyModifiers keyModifiers)
		{
			KeyModifiers = keyModifiers;
			var window = KeyWindow;
			return window != null && window.ProcessKeyEvent(XView.KeyUpEvent, key, keyModifiers, '\0', true);
		}

		/// <summary>
		/// A key down that no handler takes is tried as a key equivalent, and then, when it types
		/// a character without Control or Command, as text input.
		/// </summary>
		private bool ProcessKeyEvent(XEvent eventId, Key key, KeyModifiers keyModifiers, char keyChar, bool resetRepeatCount)
		{
			XView target = FocusedView ?? this;

			var previous = LastKeyEvent;
			int repeatCount = !resetRepeatCount && previous != null && previous.Event == eventId && previous.Key == key ? previous.RepeatCount + 1 : 0;
			var e = new XKeyEventArgs(target, eventId, XEventPhase.Preview, key, keyModifiers, keyChar, repeatCount, previous);
			LastKeyEvent = e;

			RaiseInPhases(target, eventId, e);

			if (eventId == XView.KeyDownEvent)
			{
				if (!e.Handled)
				{
					var keyEquivalent = e.KeyEquivalent;
					if (keyEquivalent != KeyEquivalent.None)
						e.Handled = PerformKeyEquivalent(keyEquivalent);
				}

				if (!e.Handled && !e.SuppressTextInputEvent && keyChar != '\0' && !char.IsControl(keyChar) &&
					(keyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == KeyModifiers.None && target.Window == this)
				{
					var textInput = new XTextInputEventArgs(target, XEventPhase.Preview, keyChar.ToString());
					e.Handled = RaiseInPhases(target, XView.TextInputEvent, textInput);
				}
			}

			return e.Handled;
		}

		/// <summary>
		/// Sends the command bound to the key, if any, to the focused view and on up its parents.
		/// A handler returning Task&lt;bool&gt; is started and counts as taking the key.
		/// </summary>
		protected virtual bool PerformKeyEquivalent(KeyEquivalent keyEquivalent)
		{
			var commandName = KeyBindingManager.GetName(KeyBindingManager.GetKeyBinding(keyEquivalent));
			if (commandName == null)
				return false;

			IResponder responder = (IResponder)FocusedView ?? this;
			bool found = true;
			bool result = responder.SendFunc<bool>(commandName, () => { found = false; return false; });
			if (found)
				return result;

			found = true;
			responder.SendFunc<Task<bool>>(commandName, () => { found = false; return null; });
			return found;
		}

		#endregion

		#region Mouse

		private static XWindow LastMouseWindow;
		private static XVisual LastClickVisual;
		private static XMouseButtons LastClickButton;
		private static Point32 LastClickLocation;
		private static DateTime LastClickTime;

		public static XMouseButtons PressedMouseButtons { get; private set; }

		/// <summary>
		/// The window whose visual holds the mouse capture; it receives every mouse event.
		/// </summary>
		public static XWindow MouseCaptureWindow { get; private set; }

		/// <summary>
		/// Whether the last mouse event went to a window because it held the mouse, not because
		/// the mouse was over it; the platform then keeps the event from its own windows.
		/// </summary>
		public static bool LastMouseEventCaptured { get; private set; }

		/// <summary>
		/// Routes a mouse event at a screen point to the window that holds the mouse capture, to a
		/// shown window taking all mouse input, or to the top window under the point. The window
		/// the mouse left sees it move away.
		/// </summary>
		public static void SendMouseEvent(XEvent mouseEvent, Point32 screenPoint, XMouseButtons button, Point32 scrollDistance)
		{
			if (mouseEvent == XVisual.MouseDownEvent)
				PressedMouseButtons |= button;
			else if (mouseEvent == XVisual.MouseUpEvent)
				PressedMouseButtons &= ~button;

			var displayed = EnumDisplayedWindows().Where(w => w.WindowState != XWindowState.Minimized).Reverse().ToList();
			var window = MouseCaptureWindow ?? displayed.FirstOrDefault(w => w.InputKind == XWindowInputKind.Capture);
			LastMouseEventCaptured = window != null;

			if (window == null)
			{
				// The windows of the active window's family are in front of the others.
				var activeRoot = ActiveWindow == null ? null : ActiveWindow.AncestorWindowsAndSelf().Last();
				window = displayed.OrderBy(w => w.AncestorWindowsAndSelf().Last() == activeRoot ? 0 : 1)
					.FirstOrDefault(w => w.InputKind != XWindowInputKind.None && w.IsWindowForMouseEvent(screenPoint));
			}

			if (LastMouseWindow != null && LastMouseWindow != window && IsShown(LastMouseWindow))
				LastMouseWindow.ProcessMouseEvent(XVisual.MouseMoveEvent, new Point32(-1, -1), XMouseButtons.None, Point32.Empty, KeyModifiers);
			LastMouseWindow = window;

			if (window != null)
				window.ProcessMouseEvent(mouseEvent, window.Translate(XTranslation.ScreenToWindow, screenPoint), button, scrollDistance, KeyModifiers);
		}

		private IEnumerable<XWindow> AncestorWindowsAndSelf()
		{
			for (var window = this; window != null; window = window.ParentWindow)
				yield return window;
		}

		/// <summary>
		/// Forgets the pressed buttons and the capture, for when the platform lost track of them.
		/// </summary>
		public static void ResetMouseEventState()
		{
			PressedMouseButtons = XMouseButtons.None;
			LastClickVisual = null;
			if (MouseCaptureWindow != null)
				MouseCaptureWindow.ReleaseMouseCapture();
		}

		protected virtual bool IsWindowForMouseEvent(Point32 screenPoint)
		{
			return ScreenBounds.Contains(screenPoint);
		}

		private XVisual _MouseOverDescendant;
		private List<XVisual> _MouseOverList = new List<XVisual>();
		private XVisual _MouseCaptureDescendant;
		private XMouseButtons _MouseCaptureButton;
		private KeyModifiers _MouseCaptureKeyModifiers;
		private XVisual _DragOverDescendant;

		internal override XVisual MouseOverDescendantOverride()
		{
			return _MouseOverDescendant;
		}

		internal override XVisual MouseCaptureDescendantOverride()
		{
			return _MouseCaptureDescendant;
		}

		internal override XVisual DragOverDescendantOverride()
		{
			return _DragOverDescendant;
		}

		internal override XMouseButtons MouseCaptureButtonOverride()
		{
			return _MouseCaptureButton;
		}

		internal override KeyModifiers MouseCaptureKeyModifiersOverride()
		{
			return _MouseCaptureKeyModifiers;
		}

		/// <summary>
		/// The mouse location, in window coordinates, of the last mouse event this window
		/// processed.
		/// </summary>
		public Point32 MousePosition { get; private set; }

		/// <summary>
		/// The visual under the mouse (or holding the capture) and all its ancestors.
		/// </summary>
		public IReadOnlyList<XVisual> MouseOverList
		{
			get { return _MouseOverList; }
		}

		/// <summary>
		/// Where the captured button was pressed, in window coordinates.
		/// </summary>
		public Point32 MouseCaptureLocation { get; private set; }

		/// <summary>
		/// A captured visual ends its capture; MouseCaptureButtonChanged tells it so, and the
		/// visual under the mouse becomes the mouse-over visual again.
		/// </summary>
		public void ReleaseMouseCapture()
		{
			var capture = _MouseCaptureDescendant;
			if (capture == null)
				return;

			_MouseCaptureDescendant = null;
			_MouseCaptureButton = XMouseButtons.None;
			_MouseCaptureKeyModifiers = KeyModifiers.None;
			if (MouseCaptureWindow == this)
				MouseCaptureWindow = null;

			capture.RaiseEvent(XVisual.MouseCaptureButtonChangedEvent, EventArgs.Empty);
			SetMouseOverDescendant(DescendantAtPoint(MousePosition));
		}

		private void SetMouseOverDescendant(XVisual over)
		{
			var oldList = _MouseOverList;
			var newList = over == null ? new List<XVisual>() : over.AncestorsAndSelf<XVisual>().ToList();
			_MouseOverDescendant = over;
			_MouseOverList = newList;

			foreach (var visual in oldList)
				if (!newList.Contains(visual))
					visual.RaiseEvent(XVisual.MouseLeaveEvent, EventArgs.Empty);
			for (int i = newList.Count - 1; i >= 0; i--)
				if (!oldList.Contains(newList[i]))
					newList[i].RaiseEvent(XVisual.MouseEnterEvent, EventArgs.Empty);
		}

		/// <summary>
		/// Handles a mouse event at a point in window coordinates. A press starts the capture of
		/// the visual under the mouse, which then gets every mouse event until its button is
		/// released; a release over it is a click, and a second click soon after and nearby is a
		/// double click.
		/// </summary>
		public void ProcessMouseEvent(XEvent mouseEvent, Point32 windowPoint, XMouseButtons button, Point32 scrollDistance, KeyModifiers keyModifiers)
		{
			var moveOffset = windowPoint - MousePosition;
			MousePosition = windowPoint;

			var capture = _MouseCaptureDescendant;
			var target = capture ?? DescendantAtPoint(windowPoint);
			SetMouseOverDescendant(target);
			if (target == null)
				return;

			if (mouseEvent == XVisual.MouseDownEvent && capture == null)
			{
				_MouseCaptureDescendant = target;
				_MouseCaptureButton = button;
				_MouseCaptureKeyModifiers = keyModifiers;
				MouseCaptureLocation = windowPoint;
				MouseCaptureWindow = this;
				target.RaiseEvent(XVisual.MouseCaptureButtonChangedEvent, EventArgs.Empty);
			}

			var e = new XMouseEventArgs(target, mouseEvent, XEventPhase.Preview, windowPoint, mouseEvent == XVisual.MouseMoveEvent ? moveOffset : Point32.Empty, button, scrollDistance, keyModifiers);
			RaiseInPhases(target, mouseEvent, e);

			if (mouseEvent == XVisual.MouseUpEvent && capture != null && button == _MouseCaptureButton)
			{
				ReleaseMouseCapture();
				if (capture.Window == this && capture.IsVisible && capture.WindowBounds.Contains(windowPoint))
					RaiseClick(capture, windowPoint, button, keyModifiers);
			}

			if (mouseEvent == XVisual.MouseUpEvent && XVisual.IsMouseFrozen && button == XVisual.MouseFreezeButton)
				XVisual.UnfreezeMouse();

			if (_MouseOverDescendant != null && _MouseOverDescendant.Window == this)
				_MouseOverDescendant.RaiseMouseQuery();
		}

		private void RaiseClick(XVisual visual, Point32 windowPoint, XMouseButtons button, KeyModifiers keyModifiers)
		{
			visual.RaiseEvent(XVisual.MouseClickEvent, new XMouseEventArgs(visual, XVisual.MouseClickEvent, XEventPhase.Process, windowPoint, Point32.Empty, button, Point32.Empty, keyModifiers));

			var now = DateTime.UtcNow;
			var doubleClickSize = XPlatform.Current.DoubleClickSize;
			bool isDoubleClick = LastClickVisual == visual && LastClickButton == button &&
				now - LastClickTime <= XPlatform.Current.DoubleClickTime &&
				Math.Abs(windowPoint.X - LastClickLocation.X) <= doubleClickSize.Width / 2 &&
				Math.Abs(windowPoint.Y - LastClickLocation.Y) <= doubleClickSize.Height / 2;

			// A double click starts the count again, so a third click is a single click.
			LastClickVisual = isDoubleClick ? null : visual;
			LastClickButton = button;
			LastClickLocation = windowPoint;
			LastClickTime = now;

			if (isDoubleClick)
				visual.RaiseEvent(XVisual.MouseDoubleClickEvent, new XMouseEventArgs(visual, XVisual.MouseDoubleClickEvent, XEventPhase.Process, windowPoint, Point32.Empty, button, Point32.Empty, keyModifiers));
		}

		/// <summary>
		/// Asks the visual at a window point what the point is, through the mouse query event.
		/// </summary>
		public XMouseHitTest MouseHitTest(Point32 windowPoint)
		{
			var visual = DescendantAtPoint(windowPoint);
			if (visual == null)
				return XMouseHitTest.Transparent;

			var e = new XMouseQueryEventArgs(visual, XVisual.MouseQueryEvent, XEventPhase.Process, windowPoint, PressedMouseButtons, Point32.Empty, KeyModifiers);
			visual.RaiseEvent(XVisual.MouseQueryEvent, e);
			return e.HitTestResult;
		}

		#endregion

		#region Drag and drop

		private static IXDataStore DragSourceData;

		/// <summary>
		/// The visual whose drag is in progress, or null.
		/// </summary>
		public static XVisual DragSourceVisual { get; private set; }

		/// <summary>
		/// Runs the native drag of the data; the source gets DragSourceComplete with the effect the
		/// drop target chose. The native drag takes the mouse release, so the mouse state is reset
		/// afterwards.
		/// </summary>
		public async Task<XDragEffects> DoDragDrop(XVisual source, IXDataStore dataStore, XDragEffects allowedEffects)
		{
			Require.NotNull(source, "source");

			DragSourceVisual = source;
			DragSourceData = dataStore;
			XDragEffects effect;
			try
			{
				effect = await NativeWindow.DoDragDrop(dataStore, allowedEffects);
			}
			finally
			{
				DragSourceVisual = null;
				DragSourceData = null;
				ResetMouseEventState();
			}

			source.RaiseEvent(XVisual.DragSourceCompleteEvent, new XDragSourceCompleteEventArgs(source, XVisual.DragSourceCompleteEvent, XEventPhase.Process, dataStore, effect));
			return effect;
		}

		private void SetDragOverDescendant(XVisual visual)
		{
			var old = _DragOverDescendant;
			if (old != visual)
			{
				_DragOverDescendant = visual;
				if (old != null)
					old.RaiseEvent(XVisual.DragLeaveEvent, EventArgs.Empty);
				if (visual != null)
					visual.RaiseEvent(XVisual.DragEnterEvent, EventArgs.Empty);
			}
		}

		#endregion

		#region Drawing

		/// <summary>
		/// Draws a visual and then its children inside its clip: the visual's drawing area, grown
		/// by its drawing padding, within the area being drawn.
		/// </summary>
		private static void DrawVisual(XVisual visual, CreateDrawEventArgs createEventArgs, PointD contextOrigin, Region32 clipRegion)
		{
			if (!visual.IsVisible)
				return;

			var origin = contextOrigin.ToPoint32();
			var region = clipRegion.Clone().And(visual.WindowBounds.InflateCopy(visual.DrawingPadding).OffsetCopy(origin));
			if (region.IsEmpty)
				return;

			var windowLocation = visual.WindowLocation;
			var e = createEventArgs(visual, new PointD(contextOrigin.X + windowLocation.X, contextOrigin.Y + windowLocation.Y), region);
			e.BeforeRaisingEvents();

			if (visual.AnyDrawQueryHandlers)
				visual.RaiseEvent(XVisual.DrawQueryEvent, e);

			if (!e.SuppressDraw)
			{
				visual.RaiseEvent(XVisual.DrawBackgroundEvent, e);
				visual.RaiseEvent(XVisual.DrawContentEvent, e);

				if (!e.SuppressDrawChildren)
					foreach (var child in visual.AllVisuals.ToArray())
						DrawVisual(child, createEventArgs, contextOrigin, region);

				visual.RaiseEvent(XVisual.DrawChildrenCompleteEvent, e);
			}

			e.AfterRaisingEvents();
		}

		#endregion

		#region IXNativeWindowInterface

		public virtual void RepositionNativeGuests()
		{
		}

		protected virtual void NotifyNativeGuestFocused(object nativeGuest)
		{
		}

		void IXNativeWindowInterface.NotifyBoundsChanged(int x, int y, int width, int height, XWindowState windowState)
		{
			var oldBounds = OffsetBounds;
			bool windowStateChanged = WindowState != windowState;
			WindowState = windowState;

			SetOffsetBounds(new Rect32(x, y, width, height), RectComponents.All, XBoundsChangedSource.System, false);

			if (windowStateChanged || oldBounds != OffsetBounds)
				foreach (var owned in _OwnedWindows.ToArray())
					owned.NotifyParentWindowBoundsChanged(oldBounds, OffsetBounds, windowStateChanged);
		}

		void IXNativeWindowInterface.NotifyDraw(CreateDrawEventArgs createEventArgs, PointD contextOrigin, Region32 contextClipRegion)
		{
			DrawVisual(this, createEventArgs, contextOrigin, contextClipRegion);
		}

		void IXNativeWindowInterface.NotifyIsActivatedChanged(bool activated)
		{
			if (IsActivated == activated)
				return;

			IsActivated = activated;
			if (activated)
				SetActiveWindow(this);
			else if (_ActiveWindow == this)
				SetActiveWindow(null);

			OnIsActivatedChanged(EventArgs.Empty);

			foreach (var owned in _OwnedWindows.ToArray())
				owned.NotifyParentWindowIsActivatedChanged();
		}

		/// <summary>
		/// The window leaves the shown windows and lets go of the mouse, the drag and the
		/// activation.
		/// </summary>
		void IXNativeWindowInterface.NotifyClosed()
		{
			if (!_IsShown)
				return;

			_IsShown = false;
			_WasClosed = true;
			WindowList(ParentWindow).Remove(this);

			ReleaseMouseCapture();
			SetMouseOverDescendant(null);
			SetDragOverDescendant(null);
			if (LastMouseWindow == this)
				LastMouseWindow = null;

			if (IsActivated)
				((IXNativeWindowInterface)this).NotifyIsActivatedChanged(false);

			OnIsShownChanged(EventArgs.Empty);
		}

		/// <summary>
		/// A close from the platform (such as the window's close button) runs the toolkit's close,
		/// with its closing handlers; the toolkit then hides the window itself.
		/// </summary>
		bool IXNativeWindowInterface.NotifyClosing()
		{
			if (!_IsShown)
				return false;

			Close();
			return true;
		}

		void IXNativeWindowInterface.NotifyNativeGuestFocused(object nativeGuest)
		{
			NotifyNativeGuestFocused(nativeGuest);
		}

		void IXNativeWindowInterface.NotifyIsResizingChanged(bool resizing)
		{
			IsResizing = resizing;
		}

		void IXNativeWindowInterface.NotifyIsMovingChanged(bool moving)
		{
			IsMoving = moving;
		}

		void IXNativeWindowInterface.NotifyIsFullScreenChanged(bool fullscreen)
		{
			IsFullScreen = fullscreen;
		}

		/// <summary>
		/// The visual under the point becomes the drag-over visual, and the drag event travels to
		/// it through the phases. A drop or a leave ends the drag over this window.
		/// </summary>
		XDragEffects IXNativeWindowInterface.ProcessDragOverEvent(XEvent dragEvent, Point32 windowPoint, KeyModifiers modifierKeys, IXDataStore data, XDragEffects allowedEffects, XDragEffects effects)
		{
			if (dragEvent == XVisual.DragLeaveEvent)
			{
				SetDragOverDescendant(null);
				return XDragEffects.None;
			}

			var target = DescendantAtPoint(windowPoint);
			SetDragOverDescendant(target);
			if (target == null)
				return XDragEffects.None;

			var e = new XDragOverEventArgs(target, dragEvent, XEventPhase.Preview, windowPoint, Point32.Empty, PressedMouseButtons, DragSourceVisual, data, allowedEffects, effects, modifierKeys);
			RaiseInPhases(target, dragEvent, e);

			if (dragEvent == XVisual.DragOverDroppedEvent)
				SetDragOverDescendant(null);

			return e.Effect & allowedEffects;
		}

		XDragAction IXNativeWindowInterface.ProcessDragSourceFeedbackEvent(Point32 screenPoint, KeyModifiers modifierKeys, bool escapePressed, XDragAction action)
		{
			var source = DragSourceVisual;
			if (source == null)
				return action;

			var e = new XDragSourceEventArgs(source, XVisual.DragSourceFeedbackEvent, XEventPhase.Process, DragSourceData, escapePressed, screenPoint, action);
			source.RaiseEvent(XVisual.DragSourceFeedbackEvent, e);
			return e.Action;
		}

		#endregion
	}
}
