/*
 * Implements a clickable view that acts as a push button, check box, radio button or hyperlink
 * depending on Kind. Space (without modifiers, released while focused), a left mouse click and,
 * for buttons with a dialog result, Enter all go through PerformClick. PerformClick updates check
 * state, sends the bound command and raises Click. A lazily created CommandView ties the button to
 * a named command: changes to that command drive Disabled and CheckState. Visual state changes
 * such as key press, capture, an open menu or a new size only request a repaint when the value
 * actually flips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp
{
	public class XButton : XView, IXDialogButton
    {
        /// <summary>
        /// Set by a Space key-down and cleared on key-up or focus loss, so a click only fires when
        /// the whole press happens while focused.
        /// </summary>
        private bool _IsKeyPressed;
        private CommandView _CommandView;
        private XButtonKind _Kind;
        private string _Text;
        private IXImage _Image;
        private CheckState _CheckState;

        /// <summary>
        /// Set only for the duration of a radio-button click, while other buttons in the group are
        /// switched off.
        /// </summary>
        private static readonly KeyValueComponent.Flag IsPerformingClickFlag = KeyValueComponent.Flag.Create(typeof(XButton));

        public XButton()
        {
        }

        public override bool IsFocusable
        {
            get { return true; }
        }

        public bool IsKeyPressed
        {
            get { return _IsKeyPressed; }
            private set
            {
                if (_IsKeyPressed != value)
                {
                    _IsKeyPressed = value;
                    RequestRepaint();
                }
            }
        }

        protected override void OnFocusEnter(EventArgs e)
        {
            base.OnFocusEnter(EventArgs.Empty);
            RequestRepaint();
        }

        protected override void OnFocusLeave(EventArgs e)
        {
            // Clearing the pressed state here keeps a Space released after focus has moved from
            // clicking this button.
            base.OnFocusLeave(EventArgs.Empty);
            IsKeyPressed = false;
            RequestRepaint();
        }

        /// <summary>
        /// Created on first access, so a button never bound to a command holds no CommandView.
        /// Members that only read it check _CommandView so they do not create it as a side effect.
        /// The responder defaults to the focused view and suspension follows visibility.
        /// </summary>
        private CommandView CommandView
        {
            get
            {
                if (_CommandView == null)
                {
                    _CommandView = new CommandView();
                    _CommandView.CommandChanged += (a, b) => OnCommandChanged(CommandView.Command);
                    _CommandView.CommandResponder = XWindow.FocusedViewResponder;
                    _CommandView.Suspended = !IsVisible;
                }

                return _CommandView;
            }
        }

        protected virtual void OnCommandChanged(Command info)
        {
            // Disabled and CheckState are refreshed from the command each time the view reports a
            // change.
            Disabled = !info.IfNotNull(a => a.IsEnabled);
            CheckState = info.IfNotNull(a => a.CheckState);
        }

        public string CommandName
        {
            get
            {
                return _CommandView != null ? CommandView.CommandName : null;
            }
            set { CommandView.CommandName = value; }
        }

        public IResponder CommandResponder
        {
            get
            {
                return _CommandView == null ? null : CommandView.CommandResponder;
            }
            // Null falls back to the focused-view responder, so the view always has a responder
            // once a value is assigned.
            set { CommandView.CommandResponder = value ?? XWindow.FocusedViewResponder; }
        }

        public void SendCommand()
        {
            if (_CommandView != null)
            {
                _CommandView.SendCommand();
            }
        }

        public virtual void UpdateCommandStatus()
        {
            if (_CommandView != null)
            {
                CommandView.UpdateView(CommandView);
            }
        }

        /// <summary>
        /// Keeps the command view suspended while the button is hidden, matching the initial value
        /// set when it was created.
        /// </summary>
        [EventHandler(nameof(IsVisibleChanged))]
        private void OnIsVisibleChanged(object sender, EventArgs e)
        {
            if (_CommandView != null)
            {
                CommandView.Suspended = !IsVisible;
            }
        }

        public bool CanPerformClick()
        {
            return IsEnabled;
        }

        [Command]
        public bool PerformClick()
        {
            if (CanPerformClick())
            {
                if (AutoCheck)
                {
                    // Radio case: every other button in the group with the same GroupName that is
                    // not Off is collected into a list first. The same set is then repainted and
                    // switched off after this button turns On. The IsPerformingClick flag brackets
                    // the whole switch.
                    if (Kind == XButtonKind.RadioButton)
                    {
                        IsPerformingClick = true;
                        var buttons = OtherButtonsInGroup()
                            .Where(button => button.CheckState != CheckState.Off)
                            .ToList();

                        foreach (var button in buttons)
                        {
                            button.RequestRepaint();
                        }

                        CheckState = CheckState.On;

                        if (ParentView != null)
                        {
                            foreach (var button in buttons)
                            {
                                button.CheckState = CheckState.Off;
                            }
                        }

                        IsPerformingClick = false;
                    }
                    else if (Kind == XButtonKind.CheckBox)
                    {
                        // Any state other than On becomes On, and On becomes Off.
                        CheckState = CheckState != CheckState.On ? CheckState.On : CheckState.Off;
                    }
                }

                SendCommand();
                OnClick(EventArgs.Empty);
                return true;
            }

            return false;
        }

        public event EventHandler Click;

        protected virtual void OnClick(EventArgs e)
        {
            // The dialog result is pushed to the enclosing dialog view, if there is one, before
            // Click handlers run.
            if (DialogResult != XDialogResult.None)
            {
                var x = DialogView;

                if (x != null)
                {
                    x.DialogResult = DialogResult;
                }
            }

            if (Click != null)
            {
                Click(this, e);
            }
        }

        internal bool IsPerformingClick
        {
            get { return GetFlag(IsPerformingClickFlag); }
            private set { SetFlag(IsPerformingClickFlag, value); }
        }

        /// <summary>
        /// Returns a deferred query over the parent's AllViews, so it reflects the group at the
        /// time it is enumerated. Buttons whose GroupName is equal, including both null, count as
        /// one group. With no parent the result is empty.
        /// </summary>
        public IEnumerable<XButton> OtherButtonsInGroup()
        {
            if (ParentView != null)
            {
                return from button in ParentView.AllViews.OfType<XButton>()
                       where button.GroupName == GroupName && button != this
                       select button;
            }

            return Enumerable.Empty<XButton>();
        }

        public XButtonKind Kind
        {
            get { return _Kind; }
            set
            {
                if (_Kind != value)
                {
                    _Kind = value;
                    RequestRepaint();
                    OnKindChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Each event below is stored in the Events list under its own static key object.
        /// </summary>
        private static readonly object KindChangedEvent = new object();

        public event EventHandler KindChanged
        {
            add { this.Events.AddHandler(KindChangedEvent, value); }
            remove { this.Events.RemoveHandler(KindChangedEvent, value); }
        }

        protected virtual void OnKindChanged(EventArgs e)
        {
            if (Events[KindChangedEvent] != null)
            {
                (Events[KindChangedEvent] as EventHandler)(this, e);
            }
        }

        public string Text
        {
            // Empty and null are treated as the same text. The getter returns an empty string for
            // both. The setter stores null for an empty string, so changing between them raises no
            // TextChanged.
            get { return _Text ?? ""; }
            set
            {
                if (value == "")
                {
                    value = null;
                }

                if (_Text != value)
                {
                    _Text = value;
                    RequestRepaint();
                    OnTextChanged(EventArgs.Empty);
                }
            }
        }

        private static readonly object TextChangedEvent = new object();

        public event EventHandler TextChanged
        {
            add { this.Events.AddHandler(TextChangedEvent, value); }
            remove { this.Events.RemoveHandler(TextChangedEvent, value); }
        }

        protected virtual void OnTextChanged(EventArgs e)
        {
            if (Events[TextChangedEvent] != null)
            {
                (Events[TextChangedEvent] as EventHandler)(this, e);
            }
        }

        /// <summary>
        /// Exposes Text as a channel: its current value is read from Text, and change notification
        /// is hooked to and unhooked from TextChanged.
        /// </summary>
        public IChannel<string> TextChannel()
        {
            return Channel.Create(
                () => Text,
                a => TextChanged += a,
                a => TextChanged -= a);
        }

        public IXImage Image
        {
            get { return _Image; }
            set
            {
                if (_Image != value)
                {
                    _Image = value;
                    RequestRepaint();
                    OnImageChanged(EventArgs.Empty);
                }
            }
        }

        private static readonly object ImageChangedEvent = new object();

        public event EventHandler ImageChanged
        {
            add { this.Events.AddHandler(ImageChangedEvent, value); }
            remove { this.Events.RemoveHandler(ImageChangedEvent, value); }
        }

        protected virtual void OnImageChanged(EventArgs e)
        {
            if (Events[ImageChangedEvent] != null)
            {
                (Events[ImageChangedEvent] as EventHandler)(this, e);
            }
        }

        public CheckState CheckState
        {
            get { return _CheckState; }
            set
            {
                if (_CheckState != value)
                {
                    _CheckState = value;
                    RequestRepaint();
                    OnCheckStateChanged(EventArgs.Empty);
                }
            }
        }

        private static readonly object CheckStateChangedEvent = new object();

        public event EventHandler CheckStateChanged
        {
            add { this.Events.AddHandler(CheckStateChangedEvent, value); }
            remove { this.Events.RemoveHandler(CheckStateChangedEvent, value); }
        }

        protected virtual void OnCheckStateChanged(EventArgs e)
        {
            if (Events[CheckStateChangedEvent] != null)
            {
                (Events[CheckStateChangedEvent] as EventHandler)(this, e);
            }
        }

        public bool IsChecked
        {
            get { return CheckState == CheckState.On; }
            set
            {
                CheckState = value ? CheckState.On : CheckState.Off;
            }
        }

        /// <summary>
        /// Notifications come from CheckStateChanged, so they also fire for check-state changes
        /// that leave IsChecked unchanged.
        /// </summary>
        public IChannel<bool> IsCheckedChannel()
        {
            return Channel.Create(
                () => IsChecked,
                a => CheckStateChanged += a,
                a => CheckStateChanged -= a);
        }

        /// <summary>
        /// The flag holds the inverse of AutoCheck, so an unset flag means AutoCheck is true.
        /// Buttons therefore auto-check by default.
        /// </summary>
        private static readonly KeyValueComponent.Flag AutoCheckFlag = KeyValueComponent.Flag.Create(typeof(XButton));

        public bool AutoCheck
        {
            get { return !GetFlag(AutoCheckFlag); }
            set
            {
                if (GetFlag(AutoCheckFlag) != !value)
                {
                    SetFlag(AutoCheckFlag, !value);
                }
            }
        }

        private static readonly object DialogResultProperty = new object();

        public XDialogResult DialogResult
        {
            // Stored in the property bag with None as the default. DialogResultChanged is raised
            // only when SetProperty returns true.
            get { return GetProperty<XDialogResult>(DialogResultProperty, XDialogResult.None); }
            set
            {
                if (SetProperty<XDialogResult>(DialogResultProperty, value, XDialogResult.None))
                {
                    OnDialogResultChanged(EventArgs.Empty);
                }
            }
        }

        private static readonly object DialogResultChangedEvent = new object();

        public event EventHandler DialogResultChanged
        {
            add { this.Events.AddHandler(DialogResultChangedEvent, value); }
            remove { this.Events.RemoveHandler(DialogResultChangedEvent, value); }
        }

        protected virtual void OnDialogResultChanged(EventArgs e)
        {
            (Events[DialogResultChangedEvent] as EventHandler)?.Invoke(this, e);
        }

        private static readonly KeyValueComponent.Flag DialogResultUnsafeFlag = KeyValueComponent.Flag.Create(typeof(XButton));

        public bool DialogResultUnsafe
        {
            get { return GetFlag(DialogResultUnsafeFlag); }
            set
            {
                if (GetFlag(DialogResultUnsafeFlag) != value)
                {
                    SetFlag(DialogResultUnsafeFlag, value);
                    OnDialogResultUnsafeChanged(EventArgs.Empty);
                }
            }
        }

        private static readonly object DialogResultUnsafeChangedEvent = new object();

        public event EventHandler DialogResultUnsafeChanged
        {
            add { this.Events.AddHandler(DialogResultUnsafeChangedEvent, value); }
            remove { this.Events.RemoveHandler(DialogResultUnsafeChangedEvent, value); }
        }

        protected virtual void OnDialogResultUnsafeChanged(EventArgs e)
        {
            (Events[DialogResultUnsafeChangedEvent] as EventHandler)?.Invoke(this, e);
        }

        protected override XCursor DefaultCursor
        {
            get
            {
                if (Kind == XButtonKind.HyperLink)
                {
                    return XCursor.Hand;
                }

                return base.DefaultCursor;
            }
        }

        protected override void OnKeyDown(XKeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Only an unhandled Space with no modifiers arms the press; the click itself waits for
            // key-up.
            if (!e.Handled && e.Key == Key.Space && e.KeyModifiers == KeyModifiers.None)
            {
                IsKeyPressed = true;
            }
        }

        protected override void OnKeyUp(XKeyEventArgs e)
        {
            base.OnKeyUp(e);

            // The click fires only if the matching key-down armed the press and focus has not left
            // in between.
            if (e.Key == Key.Space && IsKeyPressed)
            {
                IsKeyPressed = false;
                PerformClick();
            }
        }

        protected override void OnMouseDown(XMouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Left press and release only repaint; the click itself comes from OnMouseClick.
            if (e.IsLeftClick())
            {
                RequestRepaint();
            }
        }

        protected override void OnMouseUp(XMouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.IsLeftClick())
            {
                RequestRepaint();
            }
        }

        protected override void OnMouseClick(XMouseEventArgs e)
        {
            base.OnMouseClick(e);

            if (!e.Handled && e.IsLeftClick())
            {
                PerformClick();
            }
        }

        private static readonly KeyValueComponent.Flag IsMouseCapturedAndOverFlag = KeyValueComponent.Flag.Create(typeof(XButton));

        protected override void OnMouseMove(XMouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Recomputed on every move, but the setter only repaints when the combined state
            // changes, such as when a captured drag leaves the button.
            IsMouseCapturedAndOver = IsMouseCaptured && IsMouseOver;
        }

        private bool IsMouseCapturedAndOver
        {
            get { return GetFlag(IsMouseCapturedAndOverFlag); }
            set
            {
                if (GetFlag(IsMouseCapturedAndOverFlag) != value)
                {
                    SetFlag(IsMouseCapturedAndOverFlag, value);
                    RequestRepaint();
                }
            }
        }

        private static readonly KeyValueComponent.Flag IsMenuPressedFlag = KeyValueComponent.Flag.Create(typeof(XButton));

        protected override bool ShowContextMenuOverride(XContextMenu contextMenu, XView parentView, Rect32 nonOverlap, Action onComplete)
        {
            // The pressed look is kept while the menu is shown and cleared by a handler chained
            // onto the caller's onComplete.
            IsMenuPressed = true;
            onComplete += delegate { IsMenuPressed = false; };
            return base.ShowContextMenuOverride(contextMenu, parentView, nonOverlap, onComplete);
        }

        public bool IsMenuPressed
        {
            get { return GetFlag(IsMenuPressedFlag); }
            private set
            {
                if (GetFlag(IsMenuPressedFlag) != value)
                {
                    SetFlag(IsMenuPressedFlag, value);
                    RequestRepaint();
                }
            }
        }

        protected override void OnIsEnabledChanged(EventArgs e)
        {
            RequestRepaint();
            base.OnIsEnabledChanged(e);
        }

        protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
        {
            base.OnOffsetBoundsChanged(e);

            // A move alone does not repaint; only a change of size does.
            if (Size != e.OldBounds.Size)
            {
                RequestRepaint();
            }
        }

        public override bool CanInsertNewline()
        {
            return true;
        }

        [Command]
        public override bool InsertNewline()
        {
            // Without a dialog result, Enter is handled by the base view. With one, Enter clicks
            // this button and reports the key as handled.
            if (CanInsertNewline())
            {
                var x = DialogResult;

                if (x == XDialogResult.None)
                {
                    return base.InsertNewline();
                }

                PerformClick();
                return true;
            }

            return false;
        }

        public override string ToString()
        {
            return base.ToString() + ": " + Text;
        }
	}
}
