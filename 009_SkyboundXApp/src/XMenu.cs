/*
 * Keeps a tree of menus whose items are themselves menus, linking each item to its parent through
 * revisions raised by the MenuItems collection. ParentView is inherited down that tree, and
 * changing it raises ParentViewChanged on the menu and all of its descendants. A MenuItemSource
 * selector can fill MenuItems instead of callers, but only while IsAvailableChannel is true. While
 * a source is set, the collection stays read-only except for one flagged revision at a time.
 * Static selectors build menu items that mirror document windows and tabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Selective;
using Skybound.Selective.Hierarchy;
using Skybound.XApp.DocumentModel;

namespace Skybound.XApp {
	public abstract class XMenu : KeyValueComponent, INode<XMenu>, INode {
		public abstract XMenuBar MenuBar { get; }

		protected XMenu() {
			// Reading MenuItems here creates the collection, so every later insert or remove
			// reaches OnMenuItemsRevision.
			MenuItems.GetSelector().Subscribe(this.OnMenuItemsRevision);
		}

		#region ParentMenu

		private static readonly object ParentMenuChangedEvent = new object();

		/// <summary>
		/// Written only by the owning menu's revision handler, so ParentMenu has no setter.
		/// </summary>
		private XMenu _ParentMenu;
		public XMenu ParentMenu
		{
			get { return _ParentMenu; }
		}

		public event EventHandler ParentMenuChanged
		{
			add { Events.AddHandler(ParentMenuChangedEvent, value); }
			remove { Events.RemoveHandler(ParentMenuChangedEvent, value); }
		}

		protected virtual void OnParentMenuChanged(EventArgs e) {
			EventHandler handler = Events[ParentMenuChangedEvent] as EventHandler;
			if (handler != null) { handler(this, e); }
		}

		public IChannel<XMenu> ParentMenuChannel() {
			return Channel.Create<XMenu>(
				getValue: () => ParentMenu,
				addChanged: e => ParentMenuChanged += e,
				removeChanged: e => ParentMenuChanged -= e);
		}

		#endregion

		#region MenuItems

		private MenuItemCollection _MenuItems;
		public MenuItemCollection MenuItems
		{
			get { return this._MenuItems ?? (this._MenuItems = new MenuItemCollection(this)); }
		}

		/// <summary>
		/// An insert points the item at this menu and a remove clears its parent link.
		/// ParentMenuChanged then fires on the item either way.
		/// </summary>
		private void OnMenuItemsRevision(IRevisionEnumerator<XMenuItem> enumerator) {
			while (enumerator.MoveNext()) {
				var revision = enumerator.GetRevision();
				if (revision.Operation == RevisionOperation.Insert) {
					revision.Item._ParentMenu = this;
				}
				else { // revision.Operation == RevisionOperation.Remove
					revision.Item._ParentMenu = null;
				}
				revision.Item.OnParentMenuChanged(EventArgs.Empty);
			};
		}
		
		#endregion

		#region MenuItemSource

		public ISelector<XMenuItem> MenuItemSource
		{
			get { return this._MenuItemSource; }
			set {
				// The old binding is undone before the new value is stored, so two sources never
				// feed the collection at once.
				if (this._MenuItemSource != value) {
					if (this.UnpatchMenuItemSource != null) {
						this.UnpatchMenuItemSource();
						this.UnpatchMenuItemSource = null;
					}

					this._MenuItemSource = value;

					if (this._MenuItemSource != null) {
						// The returned function subscribes the source, and the action it returns
						// cancels that subscription and empties MenuItems. The result of
						// ApplyPatchWhenTrue is kept so the next assignment can undo it.
						this.UnpatchMenuItemSource = this.IsAvailableChannel()
							.ApplyPatchWhenTrue(() => {
								var unsubscribe = value.Subscribe(menuItemEnumerator => {
									// Raising the flag before each change lets that change pass
									// EnsureNotReadOnly while a source is assigned.
									this.AllowOneMenuItemRevision = true;
									this.MenuItems.ApplyRevisionsFromEnumerator(menuItemEnumerator);
								});
								return () => {
									unsubscribe.Cancel();
									this.AllowOneMenuItemRevision = true;
									this.MenuItems.Clear();
								};
							});
					}
				}
			}
		}

		/// <summary>
		/// One-shot permit that EnsureNotReadOnly consumes. Only the source binding sets it.
		/// </summary>
		private bool AllowOneMenuItemRevision;

		private ISelector<XMenuItem> _MenuItemSource;

		private Action UnpatchMenuItemSource;
		
		public sealed class MenuItemCollection : SelectableCollection<XMenuItem> {
			private readonly XMenu ParentMenu;

			/// <summary>
			/// The filter given to the base admits only non-null items that have no parent menu
			/// yet, so an item cannot sit in two menus.
			/// </summary>
			internal MenuItemCollection(XMenu parentMenu) : base(item => item != null && item.ParentMenu == null) {
				Require.NotNull(parentMenu, "parentMenu");
				this.ParentMenu = parentMenu;
			}

			public override bool IsReadOnly
			{
				get { return this.ParentMenu.MenuItemSource != null; }
			}

			/// <summary>
			/// Example: with a source set and the flag true, the first check clears the flag and
			/// passes, and a second check throws. Without a source, every check passes.
			/// </summary>
			protected override void EnsureNotReadOnly() {
				if (this.ParentMenu.MenuItemSource != null) {
					if (this.ParentMenu.AllowOneMenuItemRevision) {
						this.ParentMenu.AllowOneMenuItemRevision = false;
					}
					else {
						throw new InvalidOperationException(
							"Cannot modify the MenuItems collection for a menu which has a MenuItemSource assigned.");
					}
				}
			}
		}
		
		#endregion

		#region ParentView

		private XView _ParentView;
		public XView ParentView
		{
			// Falls back up the ParentMenu chain: an item with no view of its own reports its
			// nearest ancestor's view, or null if none has one.
			get { return this._ParentView ?? (this.ParentMenu == null ? null : this.ParentMenu.ParentView); }
		}

		private static readonly object ParentViewChangedEvent = new object();

		public event EventHandler ParentViewChanged
		{
			add { Events.AddHandler(ParentViewChangedEvent, value); }
			remove { Events.RemoveHandler(ParentViewChangedEvent, value); }
		}

		protected virtual void OnParentViewChanged(EventArgs e) {
			EventHandler handler = Events[ParentViewChangedEvent] as EventHandler;
			if (handler != null) { handler(this, e); }
		}

		public void SetParentView(XView parentView) {
			// Compares against this menu's own field, not the inherited value, so setting a view
			// equal to the inherited one still stores it.
			if (this._ParentView != parentView) {
				// Descendants without their own view inherit the new one before any event fires, so
				// handlers never see a half-updated tree; the list is taken first because handlers may
				// change the tree.
				var descendants = this.DescendantsAndSelf().ToList();

				this._ParentView = parentView;
				foreach (var descendant in descendants) {
					descendant.OnParentViewChanged(EventArgs.Empty);
				}
			}
		}

		public IChannel<XView> ParentViewChannel() {
			return Channel.Create<XView>(
				getValue: () => ParentView,
				addChanged: e => ParentViewChanged += e,
				removeChanged: e => ParentViewChanged -= e);
		}

		#endregion

		#region MenuBar

		/// <summary>
		/// A plain field event, unlike the other change events, which are stored in Events.
		/// </summary>
		public event EventHandler MenuBarChanged;
		protected virtual void OnMenuBarChanged(EventArgs e) {
			if (MenuBarChanged != null) { MenuBarChanged(this, e); }
		}

		/// <summary>
		/// True for menus whose MenuBar is the desktop bar. Otherwise it falls back, through
		/// OrElse, to whether the window of ParentView is shown. DefaultIfEmpty supplies a value
		/// when there is no view or no window.
		/// </summary>
		public IChannel<bool> IsAvailableChannel()
		{
			return Channel.Create<bool>(
					getValue: () => this.MenuBar == XMenuBar.DesktopMenuBar, 
					addChanged: e => this.MenuBarChanged += e, 
					removeChanged: e => this.MenuBarChanged -= e)
				.OrElse(Channel.Create<XView>(
						getValue: () => ParentView, 
						addChanged: e => this.ParentViewChanged += e, 
						removeChanged: e => this.ParentViewChanged -= e)
					.SelectMany(v => v.WindowChannel())
					.SelectMany(w => w.IsShownChannel())
					.DefaultIfEmpty());
		}

		#endregion

		/// <summary>
		/// Each document window gets one new item, and clicking it shows that window. Dialogs also
		/// mirror their title into Text and their activation into CheckState, and those
		/// subscriptions are cancelled when the item is disposed.
		/// </summary>
		public static ISelector<XMenuItem> DocWindowMenuItemsSelector() {
			return DocSelector.WindowsSelector(DocWorkspace.Instance).SelectDisposable(
				docWindow => {
					var dialog = docWindow.UIWindow as XDialog;

					var menuItem = new XMenuItem();
					// UIWindow is read again at click time because it may be null by then.
					menuItem.Click += delegate { if (docWindow.UIWindow != null) { docWindow.UIWindow.Show(); } };

					if (dialog != null) {
						var unsubscribeTitleChannel = Channel.Create(
							getValue: () => dialog.Title,
							addChanged: e => dialog.TitleChanged += e,
							removeChanged: e => dialog.TitleChanged -= e
						).SubscribeLatest(opt => menuItem.Text = opt.GetValueOrDefault());

						var unsubscribeIsActivateChannel = dialog.IsActivatedChannel().SubscribeLatest(
							opt => menuItem.CheckState = opt.GetValueOrDefault()
								? Responsive.CheckState.Checked
								: Responsive.CheckState.Unchecked);

						menuItem.Disposed += delegate { unsubscribeTitleChannel.Cancel(); unsubscribeIsActivateChannel.Cancel(); };
					}

					return menuItem;
				});
		}

		public static ISelector<XMenuItem> DocTabMenuItemsSelector(DocWindow docWindow) {
			return DocSelector.TabsSelector(docWindow).SelectDisposable(
				docTab => {

					var button = docTab.UITab as XButton;

					var menuItem = new XMenuItem();
					menuItem.Click += delegate { if (docTab.UITab != null) { docTab.UITab.Show(); } };

					var unsubscribeTitleChannel = DocSelector.TitleChannel(docTab).SubscribeLatest(opt => menuItem.Text = opt.GetValueOrDefault());
											
					// CheckState is mirrored only when the tab's UI is an XButton. Otherwise the
					// token is null, which the Disposed handler checks for.
					var unsubscribeCheckStateChannel = button == null ? null : Channel.Create(
						getValue: () => button.CheckState, 
						addChanged: e => button.CheckStateChanged += e,
						removeChanged: e => button.CheckStateChanged -= e
					).SubscribeLatest(opt => menuItem.CheckState = opt.GetValueOrDefault());

					menuItem.Disposed += delegate {
						unsubscribeTitleChannel.Cancel();
						if (unsubscribeCheckStateChannel != null) { unsubscribeCheckStateChannel.Cancel(); }
					};

					return menuItem;
				});
		}

		/// <summary>
		/// Only direct items are visited here. Each item runs its own UpdateCommandStatus.
		/// </summary>
		public virtual void UpdateCommandStatus() {
			if (this._MenuItems != null && this.MenuItems.Count > 0) {
				foreach (var menuItem in this.MenuItems) {
					menuItem.UpdateCommandStatus();
				}
			}
		}

		/// <summary>
		/// Parent and children for hierarchy traversal come from ParentMenu and MenuItems. Sibling
		/// navigation is not supported and throws NotSupportedException.
		/// </summary>
		Optional<XMenu> INode<XMenu>.Item { get { return Optional.Value(this); } }
		INode<XMenu> INode<XMenu>.ParentNode { get { return this.ParentMenu; } }
		IEnumerable<INode<XMenu>> INode<XMenu>.ChildNodes { get { return this.MenuItems.OfType<INode<XMenu>>(); } }
		INode<XMenu> INode<XMenu>.PreviousSibling { get { throw new NotSupportedException(); } }
		INode<XMenu> INode<XMenu>.NextSibling { get { throw new NotSupportedException(); } }

		Optional<object> INode.Item { get { return Optional.Value<object>((object)this); } }
		INode INode.ParentNode { get { return this.ParentMenu; } }
		IEnumerable<INode> INode.ChildNodes { get { return this.MenuItems.OfType<INode>(); } }
		INode INode.PreviousSibling { get { throw new NotSupportedException(); } }
		INode INode.NextSibling { get { throw new NotSupportedException(); } }
	}
}
