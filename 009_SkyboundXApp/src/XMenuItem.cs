using System;
using System.Linq;
using Skybound.Responsive;
using Skybound.Selective;
using Skybound.Selective.Hierarchy;

namespace Skybound.XApp
{
	/// <summary>
	/// Defines an item displayed in a menu, such as an XMenu or XMenuBar.
	/// </summary>
	/// <remarks>
	/// <para>An <see cref="XMenuItem"/> is used to perform a specific task or represent a specific setting value.</para>
	/// <para>Traditionally, the component would be named "MenuItem", however "XMenuItem" is used to avoid conflicts with <see cref="System.Windows.Forms.MenuItem"/> and <see cref="System.Web.UI.WebControls.MenuItem"/>.</para>
	/// </remarks>
	public class XMenuItem : XMenu
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="XMenuItem"/> class.
		/// </summary>
		public XMenuItem()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="XMenuItem"/> class.
		/// </summary>
		/// <param name="text"></param>
		public XMenuItem(string text)
		{
			Text = text;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="XMenuItem"/> class.
		/// </summary>
		/// <param name="text"></param>
		/// <param name="keyEquivalent"></param>
		public XMenuItem(string text, KeyEquivalent keyEquivalent)
		{
			Text = text;
			KeyEquivalent = keyEquivalent;
		}

		#region MenuBar

		private XMenuBar _MenuBar;

		/// <summary>
		/// Gets the <see cref="XMenuBar"/> with which this item is associated.
		/// </summary>
		public override XMenuBar MenuBar { get { return _MenuBar; } }

		/// <summary>
		/// Propagates the menu bar from the parent menu to this item and every descendant item, so
		/// a whole subtree moves to a new bar in one step when it is reparented.
		/// </summary>
		private void UpdateMenuBar()
		{
			var m = ParentMenu?.MenuBar;
			if (_MenuBar != m)
			{
				// The list is built before any field is assigned so that the walk is not affected
				// by handlers that run later.
				var l = Node.DescendantsAndSelf<XMenu>(this).OfType<XMenuItem>().ToList();
				// All items receive the new bar first and are notified only afterwards, so no
				// MenuBarChanged handler can see a subtree whose items disagree about the bar.
				l.ForEach(i => i._MenuBar = m);
				l.ForEach(i => i.OnMenuBarChanged(EventArgs.Empty));
			}
		}

		#endregion

		#region Text

		private string _Text;

		/// <summary>
		/// Gets or sets the text displayed by this menu item.  This text is also displayed when <see cref="CheckState"/> equals <see cref="CheckState.Unchecked"/> and <see cref="UncheckedText"/> is <c>String.Empty</c>.
		/// </summary>
		public string Text
		{
			get { return _Text ?? ""; }
			set
			{
				// An empty string is stored as null, so that "" and null count as the same value
				// and assigning either to an unset text raises no change event.
				if (value == "") value = null;
				if (_Text != value)
				{
					_Text = value;
					OnTextChanged(EventArgs.Empty);
					UpdateDisplayProperties();
				}
			}
		}
		private static readonly object TextChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="Text"/> property has changed.
		/// </summary>
		public event EventHandler TextChanged
		{
			add { Events.AddHandler(TextChangedEvent, value); }
			remove { Events.RemoveHandler(TextChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="TextChanged"/> event.
		/// </summary>
		protected virtual void OnTextChanged(EventArgs e)
		{
			if (Events[TextChangedEvent] != null) ((EventHandler)Events[TextChangedEvent]).Invoke(this, e);
		}

		private string _UncheckedText;

		/// <summary>
		/// Gets or sets the text displayed by this menu item when <see cref="CheckState"/> equals <see cref="CheckState.Unchecked"/>.  When <c>String.Empty</c> is assigned, <see cref="Text"/> is used instead.
		/// </summary>
		public string UncheckedText
		{
			get { return _UncheckedText ?? ""; }
			set
			{
				if (value == "") value = null;
				if (_UncheckedText != value)
				{
					_UncheckedText = value;
					OnUncheckedTextChanged(EventArgs.Empty);
					// The display is rebuilt only when the current check state would show this
					// text; otherwise a change here cannot alter what is displayed.
					if (CheckState == CheckState.Unchecked) UpdateDisplayProperties();
				}
			}
		}
		private static readonly object UncheckedTextChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="UncheckedText"/> property has changed.
		/// </summary>
		public event EventHandler UncheckedTextChanged
		{
			add { Events.AddHandler(UncheckedTextChangedEvent, value); }
			remove { Events.RemoveHandler(UncheckedTextChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="UncheckedTextChanged"/> event.
		/// </summary>
		protected virtual void OnUncheckedTextChanged(EventArgs e)
		{
			if (Events[UncheckedTextChangedEvent] != null) ((EventHandler)Events[UncheckedTextChangedEvent]).Invoke(this, e);
		}

		/// <summary>
		/// Resets the <see cref="UncheckedText"/> property to its default value, which will cause <see cref="Text"/> to be used regardless of <see cref="CheckState"/>.
		/// </summary>
		public void ResetUncheckedText()
		{
			UncheckedText = null;
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="UncheckedText"/> property has been changed from its default value.
		/// </summary>
		public bool ShouldSerializeUncheckedText()
		{
			// Non-null means a non-empty value was assigned, because the setter turns "" into
			// null; UpdateDisplayProperties uses this to decide whether the state-specific text
			// replaces Text.
			return _UncheckedText != null;
		}

		private string _CheckedText;

		/// <summary>
		/// Gets or sets the text displayed by this menu item when <see cref="CheckState"/> equals <see cref="CheckState.Checked"/>.  When <c>String.Empty</c> is assigned, <see cref="Text"/> is used instead.
		/// </summary>
		public string CheckedText
		{
			get { return _CheckedText ?? ""; }
			set
			{
				if (value == "") value = null;
				if (_CheckedText != value)
				{
					_CheckedText = value;
					OnCheckedTextChanged(EventArgs.Empty);
					if (CheckState == CheckState.Checked) UpdateDisplayProperties();
				}
			}
		}
		private static readonly object CheckedTextChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="CheckedText"/> property has changed.
		/// </summary>
		public event EventHandler CheckedTextChanged
		{
			add { Events.AddHandler(CheckedTextChangedEvent, value); }
			remove { Events.RemoveHandler(CheckedTextChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="CheckedTextChanged"/> event.
		/// </summary>
		protected virtual void OnCheckedTextChanged(EventArgs e)
		{
			if (Events[CheckedTextChangedEvent] != null) ((EventHandler)Events[CheckedTextChangedEvent]).Invoke(this, e);
		}

		/// <summary>
		/// Resets the <see cref="CheckedText"/> property to its default value, which will cause <see cref="Text"/> to be used regardless of <see cref="CheckState"/>.
		/// </summary>
		public void ResetCheckedText()
		{
			CheckedText = null;
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="CheckedText"/> property has been changed from its default value.
		/// </summary>
		public bool ShouldSerializeCheckedText()
		{
			return _CheckedText != null;
		}

		private string _MixedText;

		/// <summary>
		/// Gets or sets the text displayed by this menu item when <see cref="CheckState"/> equals <see cref="CheckState.Mixed"/>.  When <c>String.Empty</c> is assigned, <see cref="Text"/> is used instead.
		/// </summary>
		public string MixedText
		{
			get { return _MixedText ?? ""; }
			set
			{
				if (value == "") value = null;
				if (_MixedText != value)
				{
					_MixedText = value;
					OnMixedTextChanged(EventArgs.Empty);
					if (CheckState == CheckState.Mixed) UpdateDisplayProperties();
				}
			}
		}
		private static readonly object MixedTextChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="MixedText"/> property has changed.
		/// </summary>
		public event EventHandler MixedTextChanged
		{
			add { Events.AddHandler(MixedTextChangedEvent, value); }
			remove { Events.RemoveHandler(MixedTextChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="MixedTextChanged"/> event.
		/// </summary>
		protected virtual void OnMixedTextChanged(EventArgs e)
		{
			if (Events[MixedTextChangedEvent] != null) ((EventHandler)Events[MixedTextChangedEvent]).Invoke(this, e);
		}

		/// <summary>
		/// Resets the <see cref="MixedText"/> property to its default value, which will cause <see cref="Text"/> to be used regardless of <see cref="CheckState"/>.
		/// </summary>
		public void ResetMixedText()
		{
			MixedText = null;
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="MixedText"/> property has been changed from its default value.
		/// </summary>
		public bool ShouldSerializeMixedText()
		{
			return _MixedText != null;
		}

		private static readonly object CheckStateTextUsageProperty = new object();

		/// <summary>
		/// Gets or sets a value indicating whether to display <see cref="UncheckedText"/>, <see cref="CheckedText"/>, or <see cref="MixedText"/> depending on <see cref="CheckState"/>.
		/// </summary>
		public XMenuCheckedTextUsage CheckStateTextUsage
		{
			get { return GetProperty<XMenuCheckedTextUsage>(CheckStateTextUsageProperty, XMenuCheckedTextUsage.PlatformDependant); }
			set
			{
				// SetProperty reports whether the stored value changed, so a repeated assignment
				// raises no event.
				if (SetProperty(CheckStateTextUsageProperty, value, XMenuCheckedTextUsage.PlatformDependant))
				{
					OnCheckStateTextUsageChanged(EventArgs.Empty);
					// The display is rebuilt only when the current check state has its own text
					// assigned, since otherwise Text is shown whatever the usage setting is.
					if ((CheckState == CheckState.Checked && ShouldSerializeCheckedText()) ||
						(CheckState == CheckState.Unchecked && ShouldSerializeUncheckedText()) ||
						(CheckState == CheckState.Mixed && ShouldSerializeMixedText()))
						UpdateDisplayProperties();
				}
			}
		}
		private static readonly object CheckStateTextUsageChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="CheckStateTextUsage"/> property has changed.
		/// </summary>
		public event EventHandler CheckStateTextUsageChanged
		{
			add { Events.AddHandler(CheckStateTextUsageChangedEvent, value); }
			remove { Events.RemoveHandler(CheckStateTextUsageChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="CheckStateTextUsageChanged"/> event.
		/// </summary>
		protected virtual void OnCheckStateTextUsageChanged(EventArgs e)
		{
			EventHandler handler = Events[CheckStateTextUsageChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		#endregion

		#region KeyEquivalent

		private KeyEquivalent _KeyEquivalent;

		/// <summary>
		/// Gets or sets the key sequence that selects this menu item.
		/// </summary>
		public KeyEquivalent KeyEquivalent
		{
			get { return _KeyEquivalent; }
			set
			{
				if (_KeyEquivalent != value)
				{
					_KeyEquivalent = value;
					OnKeyEquivalentChanged(EventArgs.Empty);
					UpdateDisplayProperties();
				}
			}
		}
		private static readonly object KeyEquivalentChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="KeyEquivalent"/> property has changed.
		/// </summary>
		public event EventHandler KeyEquivalentChanged
		{
			add { Events.AddHandler(KeyEquivalentChangedEvent, value); }
			remove { Events.RemoveHandler(KeyEquivalentChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="KeyEquivalentChanged"/> event.
		/// </summary>
		protected virtual void OnKeyEquivalentChanged(EventArgs e)
		{
			if (Events[KeyEquivalentChangedEvent] != null) ((EventHandler)Events[KeyEquivalentChangedEvent]).Invoke(this, e);
		}

		#endregion

		#region State

		private CheckState _CheckState;

		/// <summary>
		/// Gets or sets the state of the menu item. Possible values are <c>Unchecked</c>, <c>Checked</c> and <c>Mixed</c>.
		/// </summary>
		public CheckState CheckState
		{
			get { return _CheckState; }
			set
			{
				if (_CheckState != value)
				{
					_CheckState = value;
					OnCheckStateChanged(EventArgs.Empty);
					UpdateDisplayProperties();
				}
			}
		}
		private static readonly object CheckStateChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="CheckState"/> property has changed.
		/// </summary>
		public event EventHandler CheckStateChanged
		{
			add { Events.AddHandler(CheckStateChangedEvent, value); }
			remove { Events.RemoveHandler(CheckStateChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="CheckStateChanged"/> event.
		/// </summary>
		protected virtual void OnCheckStateChanged(EventArgs e)
		{
			if (Events[CheckStateChangedEvent] != null) ((EventHandler)Events[CheckStateChangedEvent]).Invoke(this, e);
		}

		private bool _Disabled;

		/// <summary>
		/// Gets or sets whether the menu item can be selected.
		/// </summary>
		public bool Disabled
		{
			get { return _Disabled; }
			set
			{
				if (_Disabled != value)
				{
					_Disabled = value;
					OnDisabledChanged(EventArgs.Empty);
					UpdateDisplayProperties();
				}
			}
		}
		private static readonly object DisabledChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="Disabled"/> property has changed.
		/// </summary>
		public event EventHandler DisabledChanged
		{
			add { Events.AddHandler(DisabledChangedEvent, value); }
			remove { Events.RemoveHandler(DisabledChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="DisabledChanged"/> event.
		/// </summary>
		protected virtual void OnDisabledChanged(EventArgs e)
		{
			if (Events[DisabledChangedEvent] != null) ((EventHandler)Events[DisabledChangedEvent]).Invoke(this, e);
		}

		private bool _Hidden;

		/// <summary>
		/// Gets or sets whether the menu item is hidden.
		/// </summary>
		public bool Hidden
		{
			get { return _Hidden; }
			set
			{
				if (_Hidden != value)
				{
					_Hidden = value;
					OnHiddenChanged(EventArgs.Empty);
				}
			}
		}
		private static readonly object HiddenChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="Hidden"/> property has changed.
		/// </summary>
		public event EventHandler HiddenChanged
		{
			add { Events.AddHandler(HiddenChangedEvent, value); }
			remove { Events.RemoveHandler(HiddenChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="HiddenChanged"/> event.
		/// </summary>
		protected virtual void OnHiddenChanged(EventArgs e)
		{
			EventHandler handler = Events[HiddenChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		/// <summary>
		/// Creates a channel for the <see cref="Hidden"/> value.
		/// </summary>
		public IChannel<bool> HiddenChannel()
		{
			// The channel reads Hidden on demand and subscribes through HiddenChanged, so
			// consumers see every later change without holding a copy of the value.
			return Channel.Create<bool>(
				() => Hidden,
				h => HiddenChanged += h,
				h => HiddenChanged -= h);
		}

		private bool _IsSeparator;

		/// <summary>
		/// Gets or sets whether the menu item should display a separator line.
		/// </summary>
		public bool IsSeparator
		{
			get { return _IsSeparator; }
			set
			{
				if (_IsSeparator != value)
				{
					_IsSeparator = value;
					OnIsSeparatorChanged(EventArgs.Empty);
					UpdateDisplayProperties();
				}
			}
		}
		private static readonly object IsSeparatorChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="IsSeparator"/> property has changed.
		/// </summary>
		public event EventHandler IsSeparatorChanged
		{
			add { Events.AddHandler(IsSeparatorChangedEvent, value); }
			remove { Events.RemoveHandler(IsSeparatorChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="IsSeparatorChanged"/> event.
		/// </summary>
		protected virtual void OnIsSeparatorChanged(EventArgs e)
		{
			if (Events[IsSeparatorChangedEvent] != null) ((EventHandler)Events[IsSeparatorChangedEvent]).Invoke(this, e);
		}

		/// <summary>
		/// Creates a channel for the <see cref="IsSeparator"/> value.
		/// </summary>
		public IChannel<bool> IsSeparatorChannel()
		{
			return Channel.Create<bool>(
				() => IsSeparator,
				h => IsSeparatorChanged += h,
				h => IsSeparatorChanged -= h);
		}

		private bool _IsAlternate;

		/// <summary>
		/// Gets or sets whether the menu item is the alternate item for another item in the menu.
		/// </summary>
		/// <remarks>
		/// Alternate menu items are used to replace a menu item with another in response to key presses.
		/// </remarks>
		public bool IsAlternate
		{
			get { return _IsAlternate; }
			set
			{
				if (_IsAlternate != value)
				{
					_IsAlternate = value;
					OnIsAlternateChanged(EventArgs.Empty);
					UpdateDisplayProperties();
				}
			}
		}
		private static readonly object IsAlternateChangedEvent = new object();

		/// <summary>
		/// Occurs when the value of the <see cref="IsAlternate"/> property has changed.
		/// </summary>
		public event EventHandler IsAlternateChanged
		{
			add { Events.AddHandler(IsAlternateChangedEvent, value); }
			remove { Events.RemoveHandler(IsAlternateChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="IsAlternateChanged"/> event.
		/// </summary>
		protected virtual void OnIsAlternateChanged(EventArgs e)
		{
			if (Events[IsAlternateChangedEvent] != null) ((EventHandler)Events[IsAlternateChangedEvent]).Invoke(this, e);
		}

		#endregion

		#region Action

		private CommandView _CommandView;

		/// <summary>
		/// Created lazily, so that items with no command never allocate a view or hook
		/// ParentViewChanged and MenuBarChanged.
		/// </summary>
		private CommandView CommandView
		{
			get
			{
				if (_CommandView == null)
				{
					_CommandView = new CommandView();
					_CommandView.CommandChanged += (a, b) => UpdateDisplayProperties();
					_CommandView.CommandResponder = XWindow.FocusedViewResponder;
					// The view is suspended while the item has no parent view, unless it belongs
					// to the desktop menu bar, which stays live without one.
					_CommandView.Suspended = ParentView == null && MenuBar != XMenuBar.DesktopMenuBar;
					// These handlers keep the responder and the suspended state current after
					// creation; they are added once, because the view is built only once.
					ParentViewChanged += (a, b) =>
					{
						_CommandView.CommandResponder = CommandResponder;
						_CommandView.Suspended = ParentView == null && MenuBar != XMenuBar.DesktopMenuBar;
					};
					MenuBarChanged += (a, b) => _CommandView.Suspended = ParentView == null && MenuBar != XMenuBar.DesktopMenuBar;
				}
				return _CommandView;
			}
		}

		/// <summary>
		/// Gets or sets the name of the command action performed when selected.
		/// </summary>
		public string CommandName
		{
			get
			{
				if (_CommandView != null) return CommandView.CommandName;
				return null;
			}
			set
			{
				// Clearing a command that was never set returns early, which keeps the lazy
				// command view from being created.
				if (_CommandView == null && value == null) return;
				if (CommandView.CommandName != value)
				{
					CommandView.CommandName = value;
					OnCommandNameChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when the value of the <see cref="CommandName"/> property has changed.
		/// </summary>
		public event EventHandler CommandNameChanged;

		/// <summary>
		/// Raises the <see cref="CommandNameChanged"/> event.
		/// </summary>
		protected virtual void OnCommandNameChanged(EventArgs e)
		{
			if(CommandNameChanged != null) CommandNameChanged(this, e);
		}

		/// <summary>
		/// Gets or sets a value indicating where the command originates from (typically the view or control with which the user interacts).  <c>null</c> sends commands to the focused <see cref="XView"/> in the active <see cref="XWindow"/>.
		/// </summary>
		public IResponder CommandResponder
		{
			get { return (_CommandView != null) ? CommandView.CommandResponder : null; }
			// Null is replaced with the focused-view responder, so the getter never returns null
			// once a command view exists.
			set { CommandView.CommandResponder = value ?? XWindow.FocusedViewResponder; }
		}

		/// <summary>
		/// Sends the command represented by this <see cref="XMenuItem"/> if <see cref="CommandName"/> is not <c>null</c>.
		/// </summary>
		public void SendCommand()
		{
			if (_CommandView != null) _CommandView.SendCommand();
		}

		/// <summary>
		/// Updates the command state of this <see cref="XMenuItem"/> if <see cref="CommandName"/> is not <c>null</c>.
		/// </summary>
		public override void UpdateCommandStatus()
		{
			// This runs only when a command view exists; the base call then updates the child
			// items.
			if (_CommandView != null) CommandView.UpdateView(CommandView);
			base.UpdateCommandStatus();
		}

		#endregion

		#region Methods

		/// <summary>
		/// Replicates the user clicking the menu item with the mouse.
		/// </summary>
		public void PerformClick()
		{
			// The Click handlers run before the command is sent.
			OnClick(EventArgs.Empty);
			SendCommand();
		}

		/// <summary>
		/// Occurs when the menu item is clicked by the user.
		/// </summary>
		public event EventHandler Click;

		/// <summary>
		/// Raises the <see cref="Click"/> event.
		/// </summary>
		protected virtual void OnClick(EventArgs e)
		{
			if (Click != null) Click(this, e);
		}

		#endregion

		#region Events

		/// <summary>
		/// Raises the <see cref="ParentMenuChanged"/> event.
		/// </summary>
		protected override void OnParentMenuChanged(EventArgs e)
		{
			// The menu bar must be updated before the display is rebuilt, because the enabled
			// state depends on the ancestor bar being disabled.
			UpdateMenuBar();
			UpdateDisplayProperties();
			base.OnParentMenuChanged(e);
		}

		#endregion

		#region DisplayProperties

		private XMenuItemDisplay _DisplayProperties;

		/// <summary>
		/// Gets a <see cref="XMenuItemDisplay"/> instance representing how a menu should display the state of this menu item.
		/// </summary>
		public XMenuItemDisplay DisplayProperties { get { return _DisplayProperties; } }

		/// <summary>
		/// Occurs when the value of the <see cref="DisplayProperties"/> property has changed.
		/// </summary>
		public event EventHandler DisplayPropertiesChanged;

		/// <summary>
		/// Raises the <see cref="DisplayPropertiesChanged"/> event.
		/// </summary>
		protected virtual void OnDisplayPropertiesChanged(EventArgs e)
		{
			if (DisplayPropertiesChanged != null) DisplayPropertiesChanged(this, e);
		}

		/// <summary>
		/// Creates a channel for the <see cref="DisplayProperties"/> value.
		/// </summary>
		public IChannel<XMenuItemDisplay> DisplayPropertiesChannel()
		{
			return Channel.Create<XMenuItemDisplay>(
				() => DisplayProperties,
				h => DisplayPropertiesChanged += h,
				h => DisplayPropertiesChanged -= h);
		}

		/// <summary>
		/// Rebuilds the display snapshot from the item and its command state, and raises
		/// DisplayPropertiesChanged only when the result differs from the stored snapshot.
		/// </summary>
		internal void UpdateDisplayProperties()
		{
			var hasAction = !String.IsNullOrEmpty(CommandName);
			var keyBinding = (hasAction) ? KeyBindingManager.GetKeyBinding(CommandName) : KeyBinding.None;
			var commandInfo = (_CommandView == null) ? null : _CommandView.Command;
			// While a command is bound, its check state overrides the item's own CheckState.
			var checkState = (commandInfo == null) ? _CheckState : commandInfo.CheckState;
			// The item shows as disabled if it is explicitly disabled, if it has a command name
			// but that command is missing or not enabled, or if it is a leaf under a disabled menu
			// bar.
			var commandState = Disabled || (hasAction && (commandInfo == null || !commandInfo.IsEnabled)) || (MenuItems.Count == 0 && NullSafe.IfNotNull(Node.LastAncestorOfType<XMenuBar>(this), bar => bar.Disabled)) ? false : true;
			// An explicit KeyEquivalent wins; otherwise the first key equivalent of the command's
			// binding is used.
			var keyEquivalent = (_KeyEquivalent == KeyEquivalent.None && hasAction && keyBinding != KeyBinding.None) ? KeyBindingManager.GetKeyEquivalents(keyBinding, false).FirstOrDefault() : _KeyEquivalent;
			// With the PlatformDependant setting, state-specific text is used only on OSX.
			var checkStateTextUsageNone = CheckStateTextUsage == XMenuCheckedTextUsage.Never || (CheckStateTextUsage == XMenuCheckedTextUsage.PlatformDependant && Platform.OS != PlatformOS.OSX);
			var checkStateTextUsageUnchecked = !checkStateTextUsageNone && checkState == CheckState.Unchecked && ShouldSerializeUncheckedText();
			var checkStateTextUsageChecked = !checkStateTextUsageNone && checkState == CheckState.Checked && ShouldSerializeCheckedText();
			var checkStateTextUsageMixed = !checkStateTextUsageNone && checkState == CheckState.Mixed && ShouldSerializeMixedText();
			var textText = checkStateTextUsageUnchecked ? UncheckedText : checkStateTextUsageChecked ? CheckedText : checkStateTextUsageMixed ? MixedText : Text;
			// When a state-specific text is shown, the check mark is suppressed, because the text
			// already conveys the state.
			checkState = (checkStateTextUsageChecked || checkStateTextUsageMixed || checkStateTextUsageUnchecked) ? CheckState.Unchecked : checkState;
			var value = new XMenuItemDisplay(textText, IsSeparator, commandState, IsAlternate, checkState, keyEquivalent);
			if (_DisplayProperties != value)
			{
				_DisplayProperties = value;
				OnDisplayPropertiesChanged(EventArgs.Empty);
			}
		}

		#endregion
	}
}
