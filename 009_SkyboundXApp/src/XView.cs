/*
 * XView is a node in a tree of views that keeps its child views in filtered collections and turns
 * every insert or remove into ParentVisual changes, sibling links and layout-manager
 * notifications. Showing a view modally puts it in a container that is created on first use and
 * overlaid on its modal parent, and a view that has modal children is disabled together with its
 * subtree. Enabled state flows down the tree: each change sets the flags for the affected views
 * first and only then raises their events. Closing awaits cancelable async handlers before
 * removing the view. Tab focus walks child views sorted by TabIndex, and key events are routed
 * through preview, review and process phases. Native guest controls are registered with the
 * hosting dialog when the window changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Skybound.Selective;
using Skybound.Selective.Hierarchy;
using Skybound.Responsive;
using Skybound.Responsive.Layout;

namespace Skybound.XApp
{
	public class XView : XVisual, IResponder, ILayoutCell, ILayoutParameters
	{
		#region Modality

		/// <summary>
		/// Displays this <see cref="XView"/> as modal to the specified modal parent
		/// view.
		/// </summary>
		/// <param name="modalParent">
		/// This modal parent must not already have a modal child, and this modal child
		/// must not already have a modal parent, otherwise an exception will be thrown.
		/// </param>
		/// <exception cref="System.InvalidOperationException">
		/// This modal parent already has another modal child, or this modal child
		/// already has a modal parent.
		/// </exception>
		public void ShowModal(XView modalParent)
		{
			Require.NotNull(modalParent, "modalParent");

			if (ModalParent != null)
			{
				throw new InvalidOperationException(
					"ShowModal is not permitted for this XView because it already has a modal parent.");
			}

			// The check is needed because AddModalChild inserts this view into a Subviews
			// collection whose filter admits only views that have no ParentVisual, so an attached
			// view could not enter the modal container.
			if (ParentVisual != null)
			{
				throw new InvalidOperationException(
					"ShowModal is not permitted for this XView because it already has another parent view.");
			}

			// This overload always animates and passes no completion callback; both overloads
			// apply the same checks and then defer to the virtual ShowModalOverride.
			ShowModalOverride(modalParent, false, null);
		}

		public void ShowModal(XView modalParent, bool noAnimation, Action<bool> onComplete)
		{
			Require.NotNull(modalParent, "modalParent");

			if (ModalParent != null)
			{
				throw new InvalidOperationException(
					"ShowModal is not permitted for this XView because it already has a modal parent.");
			}

			if (ParentVisual != null)
			{
				throw new InvalidOperationException(
					"ShowModal is not permitted for this XView because it already has another parent view.");
			}

			ShowModalOverride(modalParent, noAnimation, onComplete);
		}

		/// <summary>
		/// Performs the implementation of the <see cref="ShowModal(XView)"/> method.
		/// </summary>
		protected virtual void ShowModalOverride(XView modalParent, bool noAnimation, Action<bool> onComplete)
		{
			// Inserting this view into the parent's modal container triggers the container's
			// subscription, which sets ModalParent and IsModal on this view and disables the modal
			// parent through UpdateEnabled.
			modalParent.AddModalChild(this, noAnimation, onComplete);
			// Focus is taken only when the view is already visible, and FocusFirst falls back to
			// the first focusable descendant when this view cannot take focus itself.
			if (IsVisible)
			{
				FocusFirst();
			}
		}

		private void AddModalChild(XView modalChild,
			bool noAnimation, Action<bool> onComplete)
		{
			// The completion callback is called synchronously with true right after the insert, on
			// the caller's thread.
			GetOrCreateModalChildContainer().Subviews.Add(modalChild);

			if (onComplete != null)
				onComplete(true);
		}

		/// <summary>
		/// The container is kept in the property bag, and ModalChildContainerChanged is raised only
		/// when SetProperty reports a change, which lets ModalChildren rebind its selector to the
		/// new container.
		/// </summary>
		private XView ModalChildContainer
		{
			get { return GetProperty<XView>(ModalChildContainerProperty, null); }
			set
			{
				if (SetProperty(ModalChildContainerProperty, value, null))
				{
					OnModalChildContainerChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// The container is built at most once per view and is then reused by every later modal
		/// child. It is never attached under this view: the patch below places it in this view's
		/// parent, next to this view.
		/// </summary>
		private XView GetOrCreateModalChildContainer()
		{
			XView container = ModalChildContainer;
			if (container != null)
				return container;

			// The container is a plain XView whose position copies this view's bounds, so modal
			// children laid out inside it cover exactly the area of their modal parent.
			container = new XView() { Position = new CellOverlapPosition(this) };

			// The container is stored before the patch and subscription are set up, so
			// HasModalChildren and FocusFirstChild can already see it while those run.
			ModalChildContainer = container;

			// The patch applies while this view has a parent, is visible and the container holds
			// at least one subview. Applying it adds the container to that parent, and the action
			// it returns detaches the container again.
			Channel.ApplyPatch(ParentVisualChannel().Where(v =>
				Channel.AndAlso(IsVisibleChannel(), Selector.Any(container.Subviews.GetSelector()))),
				(parent) =>
				{
					(parent as XView).Subviews.Add(container);

					// The focusable views on the path from the currently focused view (this one or
					// a descendant) upward are captured before modal content takes focus, so focus
					// can be restored once the container is detached.
					XView[] originalFocusedAncestors = NullSafe.IfNotNull(
						(IsFocused ? this : FocusedDescendant),
						(d) =>
						{
							return d.AncestorsAndSelf<XVisual>().OfType<XView>().Where(
								(v) => v.IsFocusable).ToArray();
						});

					// After layout has placed the container, a synthetic mouse move at the current
					// pointer location is sent so hover state reflects the new overlay without the
					// user moving the mouse.
					PerformOnLayoutFinished(() =>
					{
						XWindow.SendMouseEvent(MouseMoveEvent, XPlatform.Current.MouseLocation, XMouseButtons.None, Point32.Empty);
					});

					// Undo action: removes the container from the parent it was added to and
					// repaints that parent so the area it covered is redrawn.
					return () =>
					{
						(parent as XView).Subviews.Remove(container);
						(parent as XView).RequestRepaint();

						// Restoring focus is scheduled on the event loop instead of running inline
						// during the removal. The captured views are tried in reverse of their
						// captured order, and FirstOrDefault stops at the first one whose Focus
						// returns true.
						if (originalFocusedAncestors != null)
						{
							XEventLoop.Current.ScheduleCallback(() =>
							{
								originalFocusedAncestors.Reverse().FirstOrDefault(
									(v) => v.Focus());
							});
						}
					};
				});

			// This subscription keeps ModalParent and IsModal in step with container membership
			// for every insert or remove, whatever code changed the collection.
			container.Subviews.GetSelector().Subscribe((subviewEnumerator) =>
			{
				while (subviewEnumerator.MoveNext())
				{
					var rev = subviewEnumerator.GetRevision();

					if (rev.Operation == RevisionOperation.Remove)
					{
						// On remove, IsModal is cleared before ModalParent, and on insert
						// ModalParent is set before IsModal, so handlers of IsModalChanged always
						// find ModalParent set to this view.
						rev.Item.IsModal = false;
						rev.Item.ModalParent = null;
					}
					else
					{
						rev.Item.ModalParent = this;
						rev.Item.IsModal = true;
					}
				}

				// Runs once per batch of revisions, because HasModalChildren may have flipped and
				// the enabled state of this view and its subtree depends on it.
				UpdateEnabled();
			});

			return container;
		}

		public event EventHandler ModalChildContainerChanged
		{
			add { Events.AddHandler(ModalChildContainerChangedEvent, value); }
			remove { Events.RemoveHandler(ModalChildContainerChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="ModalChildContainerChanged"/> event.
		/// </summary>
		protected virtual void OnModalChildContainerChanged(EventArgs e)
		{
			// The type check also covers the case of no subscribers, where the lookup gives null
			// and the "is" test fails.
			if (Events[ModalChildContainerChangedEvent] is EventHandler)
				(Events[ModalChildContainerChangedEvent] as EventHandler)(this, e);
		}

		#region Application Exit Behaviors

		#region XView

		/// <summary>
		/// A view can close only when it sits in its parent's public Subviews. A view held in a
		/// parent's ProtectedViews has a ParentView but is not in Subviews, so it reports false.
		/// </summary>
		public virtual bool CanClose()
		{
			return ParentView != null && ParentView.Subviews.Contains(this);
		}

#pragma warning disable 4014
		[Command]
		public Task<bool> Close()
		{
			// The command form always raises the closing event and animates.
			return Close(false);
		}
#pragma warning restore 4014

		/// <summary>
		/// The result is false only when a closing handler cancels. A view that cannot close (for
		/// example, one with no parent) returns true at once without raising any event.
		/// </summary>
		public async Task<bool> Close(bool noClosingEvent, bool noAnimation = false)
		{
			if (CanClose())
			{
				var args = new CancelEventArgs();

				if (!noClosingEvent)
				{
					// The handlers are awaited, so a handler may set Cancel after asynchronous
					// work such as prompting the user, before the close goes ahead.
					await OnViewClosing(args);
				}

				if (!args.Cancel)
				{
					CloseImmediately(noAnimation);
				}

				return !args.Cancel;
			}
			return true;
		}

		public void CloseImmediately()
		{
			CloseImmediately(false);
		}

		/// <summary>
		/// This path skips the closing event but still makes sure ViewClosed is raised once. A
		/// temporary handler detects whether CloseOverride, or an override of it, already raised
		/// the event itself.
		/// </summary>
		public void CloseImmediately(bool noAnimation)
		{
			if (CanClose())
			{
				bool raisedClosedEvent = false;
				EventHandler viewClosed = null;
				viewClosed = (a, b) =>
					{
						raisedClosedEvent = true;
					};

				ViewClosed += viewClosed;

				try
				{
					CloseOverride(noAnimation);
				}
				finally
				{
					// The finally block removes the temporary handler even when CloseOverride
					// throws. The exception then propagates, and the ViewClosed fallback and the
					// disposal below are skipped.
					ViewClosed -= viewClosed;
				}

				if (!raisedClosedEvent)
				{
					OnViewClosed(EventArgs.Empty);
				}

				// IsDisposed is checked so that a ViewClosed handler that already disposed the
				// view does not cause a second Dispose.
				if (DisposeAfterClosed && !IsDisposed)
				{
					Dispose();
				}
			}
		}

		/// <summary>
		/// By default a close removes the view from its parent's Subviews. That removal runs
		/// through OnAllViewsRevision, which clears ParentVisual and unlinks the view from its
		/// siblings.
		/// </summary>
		protected virtual void CloseOverride(bool noAnimation)
		{
			XView parent = ParentView;
			if (parent != null)
			{
				// The repaint is requested while the view is still attached, before it leaves the
				// tree.
				RequestRepaint();
				parent.Subviews.Remove(this);
			}
		}

		public event AsyncEventHandler<CancelEventArgs> ViewClosing
		{
			add { Events.AddHandler(ViewClosingEvent, value); }
			remove { Events.RemoveHandler(ViewClosingEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="ViewClosing"/> event.
		/// </summary>
		protected virtual Task OnViewClosing(CancelEventArgs e)
		{
			return AsyncEventHandler.Run(
				Events[ViewClosingEvent] as AsyncEventHandler<CancelEventArgs>,
				this, e);
		}

		public event EventHandler ViewClosed
		{
			add { Events.AddHandler(ViewClosedEvent, value); }
			remove { Events.RemoveHandler(ViewClosedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="ViewClosed"/> event.
		/// </summary>
		protected virtual void OnViewClosed(EventArgs e)
		{
			if (Events[ViewClosedEvent] is EventHandler)
				(Events[ViewClosedEvent] as EventHandler)(this, e);
		}

		/// <summary>
		/// When set, CloseImmediately disposes the view once ViewClosed has been raised.
		/// </summary>
		public bool DisposeAfterClosed
		{
			get { return GetFlag(DisposeAfterClosedFlag); }
			set { SetFlag(DisposeAfterClosedFlag, value); }
		}

		#endregion

		public bool IsDisposed
		{
			get { return GetFlag(IsDisposedFlag); }
			private set { SetFlag(IsDisposedFlag, value); }
		}

		protected override void Dispose(bool disposing)
		{
			// The flag is only ever set, never cleared, and only when disposing is true. A
			// Dispose(false) call leaves it as it was.
			IsDisposed |= disposing;
			base.Dispose(disposing);
		}
		#endregion

		public bool HasModalChildren
		{
			// The container stays once it has been created, so the check is on whether it
			// currently has child views and not on whether it exists.
			get { return ModalChildContainer != null && ModalChildContainer.HasChildViews; }
		}

		public ISelector<XView> ModalChildren
		{
			get
			{
				// The channel rereads ModalChildContainer each time ModalChildContainerChanged
				// fires, and SelectMany flattens the current container's subviews into one
				// selector of modal children.
				return Channel.Create(() => ModalChildContainer,
					(e) => ModalChildContainerChanged += e, (e) => ModalChildContainerChanged -= e)
					.AsSelector()
					.SelectMany(v => v.Subviews.GetSelector());
			}
		}

		public IReadOnlyList<XView> ModalChildrenReadOnly()
		{
			// The returned list re-reads the container on every access, not just when it is
			// created. Count is 0 while no container exists, and indexing in that state throws
			// ArgumentOutOfRangeException.
			return Skybound.Responsive.Anonymous.ReadOnlyList(
				() => (ModalChildContainer == null ? 0 : ModalChildContainer.Subviews.Count),
				(index) =>
				{
					if (ModalChildContainer == null)
						throw new ArgumentOutOfRangeException("index");
					return ModalChildContainer.Subviews[index];
				});
		}

		internal void SetIsModal(bool isModal)
		{
			IsModal = isModal;
		}

		private XView _ModalParent;
		/// <summary>
		/// Gets the view that this view is shown as modal to by using a method
		/// such as <see cref="ShowModal(XView)"/>.
		/// </summary>
		public XView ModalParent
		{
			get { return _ModalParent; }
			internal set
			{
				// Assigning the same parent again raises no ModalParentChanged event.
				if (_ModalParent != value)
				{
					_ModalParent = value;
					OnModalParentChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Raised when the <see cref="ModalParent"/> property changes.
		/// </summary>
		public event EventHandler ModalParentChanged
		{
			add { Events.AddHandler(ModalParentChangedEvent, value); }
			remove { Events.RemoveHandler(ModalParentChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="ModalParentChanged"/> event.
		/// </summary>
		protected virtual void OnModalParentChanged(EventArgs e)
		{
			if (Events[ModalParentChangedEvent] != null)
				(Events[ModalParentChangedEvent] as EventHandler)(this, e);
		}

		/// <summary>
		/// Gets a channel that can track changes to <see
		/// cref="ModalParent"/>.
		/// </summary>
		public IChannel<XView> ModalParentChannel()
		{
			// Consumers of the channel are notified through ModalParentChanged, which fires only
			// on real changes.
			return Channel.Create(() => ModalParent,
				(e) => ModalParentChanged += e, (e) => ModalParentChanged -= e);
		}

		public IChannel<XView> ClosestViewWithModalParentChannel()
		{
			// Yields the first view, starting with this one and then walking up through its
			// ancestors, whose ModalParent is non-null. It stays live because each candidate's
			// test is a ModalParent channel.
			return Selective.Selector.First(
				Selective.Selector.Concat(
				Selective.Selector.Invariant(this),
					AncestorsSelector(this).Select(s => s as XView)),
				(v) => v.ModalParentChannel().Any());
		}

		public Task<bool> CloseFirstModalAncestor()
		{
			// Closes the nearest modal view among this view and its ancestors. With none, it
			// closes the window, and with no window either it returns a completed false.
			return NullSafe.IfNotNull(
				this.AncestorsAndSelf<XVisual>().OfType<XView>().FirstOrDefault((a) => a.IsModal),
				(a) => a.Close())
				?? (Window == null ? Task.FromResult(false) : Window.Close());
		}

		/// <summary>
		/// Gets a value that is true if this view is currently shown as modal
		/// to another view.
		/// </summary>
		public bool IsModal
		{
			get { return GetFlag(IsModalFlag); }
			private set
			{
				// As with ModalParent, IsModalChanged is raised only when the flag actually
				// changes.
				if (GetFlag(IsModalFlag) != value)
				{
					SetFlag(IsModalFlag, value);
					OnIsModalChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Raised after <see cref="IsModal"/> changes.
		/// </summary>
		public event EventHandler IsModalChanged
		{
			add { Events.AddHandler(IsModalChangedEvent, value); }
			remove { Events.RemoveHandler(IsModalChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="IsModalChanged"/> event.
		/// </summary>
		protected virtual void OnIsModalChanged(EventArgs e)
		{
			if (Events[IsModalChangedEvent] is EventHandler)
				(Events[IsModalChangedEvent] as EventHandler)(this, e);
		}


		/// <summary>
		/// Static key objects identify entries in the shared Events list and property bag, so each
		/// instance stores only the handlers and values it actually uses.
		/// </summary>
		private static readonly object ModalChildContainerProperty = new object();
		private static readonly object ModalChildContainerChangedEvent = new object();

		// Events on Close
		private static readonly object ViewClosingEvent = new object();
		private static readonly object ViewClosedEvent = new object();
		private static readonly Flag DisposeAfterClosedFlag = Flag.Create(typeof(XView));
		//Events on dispose
		private static readonly Flag IsDisposedFlag = Flag.Create(typeof(XView));

		// Modality
		private static readonly object ModalParentChangedEvent = new object();
		private static readonly Flag IsModalFlag = Flag.Create(typeof(XView));
		private static readonly object IsModalChangedEvent = new object();
		#endregion

		#region Visual Hierarchy

		public XView ParentView
		{
			get { return ParentVisual as XView; }
		}

		public bool HasChildViews
		{
			// The backing fields are read directly, not through the properties, so asking whether
			// children exist does not create the collections.
			get { return (_ProtectedViews != null && _ProtectedViews.Count > 0) || (_Subviews != null && _Subviews.Count > 0); }
		}

		private SelectableCollection<XView> _ProtectedViews;
		/// <summary>
		/// ProtectedViews stays null unless UseProtectedViews returned true when the children were
		/// first initialized.
		/// </summary>
		protected SelectableCollection<XView> ProtectedViews
		{
			get
			{
				InitializeChildViews();
				return _ProtectedViews;
			}
		}

		/// <summary>
		/// Read only inside InitializeChildViews, on the first access to any child collection, so
		/// an override must return its final value by then.
		/// </summary>
		protected virtual bool UseProtectedViews
		{
			get { return false; }
		}

		private SelectableCollection<XView> _Subviews;
		public SelectableCollection<XView> Subviews
		{
			get
			{
				InitializeChildViews();
				return _Subviews;
			}
		}

		private void InitializeChildViews()
		{
			// The _Subviews null check is what makes initialization happen once. The re-entrant
			// Subviews and ProtectedViews getters used below find it non-null and return without
			// recursing.
			if (_Subviews == null)
			{
				// Each collection admits only non-null views that have no ParentVisual, which
				// keeps a view from sitting in two parents at once.
				_Subviews = new SelectableCollection<XView>(
					(view) => (view != null && view.ParentVisual == null));
				_ProtectedViews = (UseProtectedViews ? new SelectableCollection<XView>(
					(view) => (view != null && view.ParentVisual == null))
					: null);

				// Without protected views, AllViews is simply Subviews. Otherwise it is a buffer
				// of protected views followed by subviews, so protected views come first in
				// sibling order and tab order.
				_AllViews = (!UseProtectedViews
					? Subviews
					: ProtectedViews.GetSelector().Concat(Subviews.GetSelector()).SubscribeBuffer());

				// Every revision first goes to OnAllViewsRevision, which relinks siblings and sets
				// parents. The stream is then narrowed to visible views, whose revisions drive the
				// visible-sibling links and layout.
				_AllViews.GetSelector()
					.Do(OnAllViewsRevision)
					.Where(v => v.IsVisibleChannel())
					.Subscribe(OnVisibleViewsRevision);
			}
		}

		private ISelectableBuffer<XView> _AllViews;
		public ISelectableBuffer<XView> AllViews
		{
			get
			{
				InitializeChildViews();
				return _AllViews;
			}
		}

		private ViewNodeLinker _ViewNodeLinker;

		/// <summary>
		/// The linker is applied before ParentVisual changes, so handlers fired by the parent
		/// change (such as UpdateEnabled) already find the new PreviousView/NextView links.
		/// </summary>
		private void OnAllViewsRevision(IRevisionEnumerator<XView> viewEnumerator)
		{
			if (_ViewNodeLinker == null)
				_ViewNodeLinker = new ViewNodeLinker();

			while (viewEnumerator.MoveNext())
			{
				var revision = viewEnumerator.GetRevision();
				_ViewNodeLinker.ApplyRevision(revision);

				if (revision.Operation == RevisionOperation.Remove)
				{
					revision.Item.ParentVisual = null;
				}
				if (revision.Operation == RevisionOperation.Insert)
				{
					revision.Item.ParentVisual = this;
				}
			}
		}

		public XView PreviousView { get; private set; }

		public XView NextView { get; private set; }

		private XView PreviousVisibleView;
		private XView NextVisibleView;
		private XView FirstVisibleChildView;

		private VisibleViewNodeLinker _VisibleViewNodeLinker;

		private void OnVisibleViewsRevision(IRevisionEnumerator<XView> visibleViewEnumerator)
		{
			if (_VisibleViewNodeLinker == null)
				_VisibleViewNodeLinker = new VisibleViewNodeLinker();

			// Layout is suspended for the whole batch so that a multi-item revision triggers one
			// relayout. The finally block resumes it even if a handler throws.
			if (Window != null) Window.LayoutManager.Suspend();

			try
			{
				while (visibleViewEnumerator.MoveNext())
				{
					var revision = visibleViewEnumerator.GetRevision();

					// Index 0 affects the first visible child. On remove, the successor is read
					// from the item before the linker unlinks it: if the visible children are A, B
					// and A is removed, FirstVisibleChildView becomes B.
					if (revision.Index == 0)
					{
						if (revision.IsRemove())
						{
							FirstVisibleChildView = revision.Item.NextVisibleView;
						}
						else if (revision.IsInsert())
						{
							FirstVisibleChildView = revision.Item;
						}
					}

					// The visible links are updated before the layout manager is told, so
					// OnChildRemoved and OnChildInserted run against the new ILayoutCell sibling
					// chain.
					_VisibleViewNodeLinker.ApplyRevision(revision);
					if (Window != null && revision.IsRemove())
					{
						Window.LayoutManager.OnChildRemoved(this, revision.Index, revision.Item);
					}
					else if (Window != null && revision.IsInsert())
					{
						Window.LayoutManager.OnChildInserted(this, revision.Index, revision.Item);
					}
				}
			}
			finally
			{
				if (Window != null) Window.LayoutManager.Resume();
			}
		}

		/// <summary>
		/// Adapts the generic linker to the PreviousView/NextView pair, which covers every child,
		/// visible or not.
		/// </summary>
		private class ViewNodeLinker : AbstractNodeLinker<XView>
		{
			protected override XView GetNext(XView item)
			{
				return item.NextView;
			}

			protected override XView GetPrevious(XView item)
			{
				return item.PreviousView;
			}

			protected override void SetNext(XView item, XView next)
			{
				item.NextView = next;
			}

			protected override void SetPrevious(XView item, XView previous)
			{
				item.PreviousView = previous;
			}
		}

		/// <summary>
		/// A second linker that keeps a separate chain of visible children only. The ILayoutCell
		/// members walk this chain, so hidden views take no part in layout.
		/// </summary>
		private class VisibleViewNodeLinker : AbstractNodeLinker<XView>
		{
			protected override XView GetNext(XView item)
			{
				return item.NextVisibleView;
			}

			protected override XView GetPrevious(XView item)
			{
				return item.PreviousVisibleView;
			}

			protected override void SetNext(XView item, XView next)
			{
				item.NextVisibleView = next;
			}

			protected override void SetPrevious(XView item, XView previous)
			{
				item.PreviousVisibleView = previous;
			}
		}
		#endregion

		#region Enabling

		public override IReadOnlyList<XVisual> AllVisuals
		{
			get
			{
				// Child views come before the visuals that the base class reports.
				return AllViews.ReadOnlyConcat(base.AllVisuals);
			}
		}

		public bool Disabled
		{
			get { return GetFlag(DisabledFlag); }
			set
			{
				// UpdateEnabled runs only when the change could alter IsEnabled. For an enabled
				// view, setting Disabled true matches wasEnabled and updates. Setting Disabled
				// true on a view already disabled by its parent does not match and is skipped.
				if (Disabled != value)
				{
					bool wasEnabled = IsEnabled;
					SetFlag(DisabledFlag, value);
					if (value == wasEnabled)
					{
						UpdateEnabled();
					}
				}
			}
		}

		public bool IsEnabled
		{
			get { return _IsEnabled; }
		}

		private bool _IsEnabled = true;

		private void UpdateEnabled()
		{
			// A view is enabled only when it is not Disabled, has no modal children and has an
			// enabled parent (or no parent). For example, a view whose parent has a modal child
			// inherits the disabled state.
			bool wouldBeEnabled = !Disabled && !HasModalChildren
				&& (ParentView == null || ParentView._IsEnabled);

			if (wouldBeEnabled != _IsEnabled)
			{
				// The flags of the whole affected subtree are set before any IsEnabledChanged is
				// raised, so every handler sees a consistent state across the subtree.
				var updateList = wouldBeEnabled ? GetEnableUpdateList() : GetDisableUpdateList();

				foreach (var item in updateList)
				{
					item._IsEnabled = wouldBeEnabled;
				}
				foreach (var item in updateList)
				{
					item.OnIsEnabledChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Builds the list for enabling with a depth-first walk that goes down only into children
		/// that are currently not enabled and not Disabled themselves. A child flagged Disabled,
		/// with everything below it, stays disabled.
		/// </summary>
		private List<XView> GetEnableUpdateList()
		{
			var list = new List<XView> { this };
			var stack = new Stack<XView>();

			XView current = this;

			for (;;)
			{
				var visuals = current.AllViews;

				// Iterate through the children backwards since we're pushing them
				// all into a stack, which will then cause us to iterate them 
				// in the order they were originally in.
				for (int i = visuals.Count - 1; i >= 0; i--)
				{
					var child = visuals[i];
					if (!child._IsEnabled && !child.Disabled)
					{
						list.Add(child);
						stack.Push(child);
					}
				}

				if (stack.Count == 0)
					break;

				current = stack.Pop();
			}

			return list;
		}

		/// <summary>
		/// Builds the list for disabling: the whole subtree in depth-first pre-order, so
		/// IsEnabledChanged is raised for every view below, including views whose flag was already
		/// false.
		/// </summary>
		private List<XView> GetDisableUpdateList()
		{
			var list = new List<XView>();
			var stack = new Stack<XView>();

			XView current = this;

			for (;;)
			{
				list.Add(current);

				var visuals = current.AllViews;

				// Iterate through the children backwards since we're pushing them
				// all into a stack, which will then cause us to iterate them 
				// in the order they were originally in.
				for (int i = visuals.Count - 1; i >= 0; i--)
				{
					var child = visuals[i];
					stack.Push(child);
				}

				if (stack.Count == 0)
					break;

				current = stack.Pop();
			}

			return list;
		}

		/// <summary>
		/// Unlike the other events, this one is a plain field event and is not stored in the Events
		/// list.
		/// </summary>
		public event EventHandler IsEnabledChanged;

		/// <summary>
		/// Raises the <see cref="IsEnabledChanged"/> event.
		/// </summary>
		protected virtual void OnIsEnabledChanged(EventArgs e)
		{
			if (IsEnabledChanged != null)
				IsEnabledChanged(this, e);
		}

		private static readonly Flag DisabledFlag = Flag.Create(typeof(XView));
		#endregion

		protected override void OnParentVisualChanged(EventArgs e)
		{
			base.OnParentVisualChanged(e);
			// Enabled state depends on the parent's _IsEnabled, so it is re-evaluated whenever the
			// view is attached or detached.
			UpdateEnabled();
		}

		#region Enter/Escape Behaviors

		public IXDialogView DialogView
		{
			// Finds the nearest dialog view, starting with this view itself.
			get { return this.AncestorsAndSelf<XVisual>().OfType<IXDialogView>().FirstOrDefault(); }
		}

		public IChannel<IXDialogView> DialogViewChannel()
		{
			// Channel form of the dialog lookup that follows ancestor changes and maps the match
			// to IXDialogView.
			return Channel.SelectNonNull(
				Selector.First(AncestorsSelector(this),
					(v) => Channel.Invariant(v is IXDialogView)), (v) => (v as IXDialogView));
		}

		/// <summary>
		/// Enter counts as a newline command only when the view sits inside a dialog view that has
		/// an accept button.
		/// </summary>
		public virtual bool CanInsertNewline()
		{
			// use the dialog's accept button
			return NullSafe.IfNotNull(DialogView, (window) => (window.AcceptButton != null) ? true : false);
		}


		[Command]
		public virtual bool InsertNewline()
		{
			// Clicks the enclosing dialog's accept button and returns the result of PerformClick.
			// It returns false when there is no dialog or no accept button.
			return NullSafe.IfNotNull<IXDialogButton, bool>(
				NullSafe.IfNotNull<IXDialogView, IXDialogButton>(DialogView, (window) => window.AcceptButton),
				(btn) =>
				{
					return btn.PerformClick();
				});
		}

		public virtual bool CanCancelOperation()
		{
			// use the dialog's cancel button
			return NullSafe.IfNotNull(DialogView, (window) => (window.CancelButton != null) ? true : false);
		}

		[Command]
		public virtual bool CancelOperation()
		{
			// Same as InsertNewline but with the dialog's cancel button, used for escape.
			return NullSafe.IfNotNull<IXDialogButton, bool>(
				NullSafe.IfNotNull<IXDialogView, IXDialogButton>(DialogView, (window) => window.CancelButton),
				(btn) =>
				{
					return btn.PerformClick();
				});
		}

		#endregion

		#region Focus

		/// <summary>
		/// Returns this view's direct child that contains the window's focused
		/// view (within any number of subordinate hosted visuals).
		/// </summary>
		public XView FocusedChild
		{
			get
			{
				// Resolves the window's focused view to the child of this view whose subtree
				// contains it.
				return (Window != null
					? FirstChildWithDescendant(Window.FocusedView) : null);
			}
		}

		public XView FocusedDescendant
		{
			get
			{
				// Gives the focused view only when it lies strictly below this view, so it is null
				// when this view itself has focus.
				return (Window != null && Window.FocusedView != null
					&& Window.FocusedView.IsDescendantOf(this)
					? Window.FocusedView : null);
			}
		}

		/// <summary>
		/// Walks up from the descendant to the ancestor whose parent is this view. In the chain
		/// this &gt; Panel &gt; Edit, passing Edit returns Panel, and a view outside this subtree
		/// returns null.
		/// </summary>
		private XView FirstChildWithDescendant(XView descendant)
		{
			if (descendant == null)
				return null;

			if (descendant.ParentVisual == this)
				return descendant;

			foreach (var ancestor in descendant.Ancestors<XVisual>())
			{
				if (ancestor.ParentVisual == this)
					return ancestor as XView;
			}
			return null;
		}

		public bool ContainsFocus
		{
			get { return Window != null && (Window.FocusedView == this || this.IsAncestorOf(Window.FocusedView)); }
		}

		public IChannel<bool> ContainsFocusChannel()
		{
			// The channel is re-evaluated on FocusEnter and FocusLeaveComplete but not on
			// FocusLeave, so the value is read only after a focus change has fully finished.
			return Channel.Create(() => ContainsFocus,
				(h) => { FocusEnter += h; FocusLeaveComplete += h; },
				(h) => { FocusEnter -= h; FocusLeaveComplete -= h; });
		}

		public int TabIndex
		{
			// Views that never set TabIndex share the default 0, and the insertion sort then keeps
			// them in their sibling order.
			get { return GetProperty(TabIndexProperty, 0); }
			set { SetProperty(TabIndexProperty, value, 0); }
		}

		public virtual bool IsTabStop
		{
			get { return TabStop; }
		}

		public bool TabStop
		{
			// The flag is stored inverted, so a view that never set it is a tab stop by default.
			get { return !GetFlag(NoTabStopFlag); }
			set
			{
				if (GetFlag(NoTabStopFlag) != !value)
					SetFlag(NoTabStopFlag, !value);
			}
		}

		public bool IsFocused
		{
			get { return Window != null && Window.FocusedView == this; }
		}

		public bool Focus()
		{
			if (this.Window == null)
				return false;

			// Returns early when the window already names this view as its focused descendant,
			// without asking the window to focus it again.
			if (Window.FocusedDescendant == this)
				return true;

			return Window.Focus(this);
		}

		public bool FocusFirst()
		{
			// Tries to focus this view first and, if that fails, its first tab-ordered focusable
			// descendant.
			return Focus() || FocusFirstChild(null);
		}

		public bool FocusNext(bool forward)
		{
			return FocusNext(forward, null, true);
		}

		public bool FocusNext(bool forward, XView container, bool allowWrap)
		{
			// When no container is given, the search is bounded by the whole window.
			container = container ?? Window;

			if (container == null)
				return false;

			XView parent = ParentVisual as XView;
			XView child = this;

			// Climbs the tree, asking each ancestor to focus a child after (or before) the branch
			// just left. For Window > Panel > [A, B], tabbing forward from A first tries
			// Panel.FocusFirstChild(A), which reaches B.
			while (parent != null)
			{
				if (forward && parent.FocusFirstChild(child)
					|| !forward && parent.FocusLastChild(child))
					return true;

				if (parent == container)
					break;

				child = parent;
				parent = parent.ParentVisual as XView;
			}

			// When the climb reaches the container without success, focus wraps to the container's
			// first child (going forward) or last child (going backward).
			if (allowWrap)
			{
				if (!forward)
					return container.FocusLastChild(null);
				return container.FocusFirstChild(null);
			}

			return false;
		}

		public virtual bool CanInsertTab()
		{
			return true;
		}

		[Command]
		public virtual bool InsertTab()
		{
			// Tab moves focus only when CanInsertTab allows it, so a subclass that keeps tabs as
			// text returns false from it.
			return CanInsertTab() && FocusNext(true);
		}

		public virtual bool CanInsertBacktab()
		{
			return true;
		}

		[Command]
		public virtual bool InsertBacktab()
		{
			return CanInsertBacktab() && FocusNext(false);
		}

		public virtual bool MayTakeFocus()
		{
			return true;
		}


		public virtual bool IsFocusable
		{
			// By default only a view that hosts a native guest control can take focus. Other views
			// pass focus on to their children.
			get { return NativeGuest != null; }
		}

		public bool FocusFirstChild()
		{
			return FocusFirstChild(null);
		}

		public bool FocusLastChild()
		{
			return FocusLastChild(null);
		}

		public bool FocusFirstChild(XView after)
		{
			if (HasChildViews || ModalChildContainer != null)
			{
				// The candidate list holds every child view, protected views included, before it
				// is sorted.
				var array = AllViews.ToList();

				InsertionSortByTabIndex(array);

				// The modal container is appended after the sorted children, even though it is
				// attached to this view's parent. Tabbing forward therefore reaches modal children
				// after this view's own children.
				if (ModalChildContainer != null)
				{
					array.Add(ModalChildContainer);
				}

				// Drops every candidate up to and including the one given. If that view is not in
				// the list, IndexOf gives -1, RemoveRange(0, 0) removes nothing, and every
				// candidate is considered.
				if (after != null)
				{
					array.RemoveRange(0, array.IndexOf(after) + 1);
				}

				return FocusChild(array, true);
			}

			return false;
		}

		public bool FocusLastChild(XView before)
		{
			if (HasChildViews || ModalChildContainer != null)
			{
				// Builds the same candidate list as FocusFirstChild, but in reverse, so here the
				// modal container comes first.
				var list = new List<XView>(AllViews);

				InsertionSortByTabIndex(list);

				if (ModalChildContainer != null)
				{
					list.Add(ModalChildContainer);
				}

				list.Reverse();

				if (before != null)
				{
					list.RemoveRange(0, list.IndexOf(before) + 1);
				}

				return FocusChild(list, false);
			}

			return false;
		}

		/// <summary>
		/// A stable insertion sort is used so views with equal TabIndex keep their sibling order.
		/// Indices 0, 2, 1, 0 become 0, 0, 1, 2, with the two zeros in their original order, which
		/// an unstable sort does not guarantee.
		/// </summary>
		private static void InsertionSortByTabIndex(List<XView> list)
		{
			if (list == null) throw new ArgumentNullException("list");

			int count = list.Count;

			for (int i = 1; i < count; i++)
			{
				var current = list[i];
				int currentTabIndex = current.TabIndex;
				int j = i - 1;

				while (j >= 0 && list[j].TabIndex > currentTabIndex)
				{
					list[j + 1] = list[j];
					j--;
				}

				list[j + 1] = current;
			}
		}

		/// <summary>
		/// Goes through the candidates in the given order. The first visible, focusable, enabled
		/// tab stop decides the result through its Focus call, and no later candidate is tried.
		/// Other visible candidates that have children are searched recursively in the same
		/// direction.
		/// </summary>
		private bool FocusChild(List<XView> childElements, bool focusFirst)
		{
			foreach (var child in childElements)
			{
				if (!child.IsVisible)
					continue;

				if (child.IsFocusable && child.IsTabStop && child.IsEnabled)
				{
					return child.Focus();
				}
				else if (child.HasChildViews)
				{
					if (focusFirst && child.FocusFirstChild(null))
					{
						return true;
					}
					if (!focusFirst && child.FocusLastChild(null))
					{
						return true;
					}
				}
			}
			return false;
		}

		public event EventHandler FocusEnter
		{
			add { Events.AddHandler(FocusEnterEvent, value); }
			remove { Events.RemoveHandler(FocusEnterEvent, value); }
		}

		protected virtual void OnFocusEnter(EventArgs e)
		{
			if (Events[FocusEnterEvent] is EventHandler)
				(Events[FocusEnterEvent] as EventHandler)(this, e);

			// User handlers run before the native control is focused, so during FocusEnter the
			// native control does not have native focus yet.
			if (this.NativeGuest != null && Window is XDialog)
			{
				FocusNativeGuest();
			}
		}

		protected virtual void FocusNativeGuest()
		{
			// The native control's bounds are refreshed from WindowBounds before it is focused, so
			// it receives focus at the view's current position.
			if (this.NativeGuest != null && Window is XDialog)
			{
				(Window as XDialog).NativeDialog.UpdateNativeControl(this.NativeGuest,
					true, WindowBounds);
				(Window as XDialog).NativeDialog.FocusNativeControl(this.NativeGuest, true);
			}
		}

		public event EventHandler FocusLeave
		{
			add { Events.AddHandler(FocusLeaveEvent, value); }
			remove { Events.RemoveHandler(FocusLeaveEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="FocusLeave"/> event.
		/// </summary>
		protected virtual void OnFocusLeave(EventArgs e)
		{
			// The native control loses focus before user handlers run, which is the reverse of the
			// order used in OnFocusEnter.
			if (this.NativeGuest != null && Window is XDialog)
			{
				(Window as XDialog).NativeDialog.FocusNativeControl(this.NativeGuest, false);
			}

			if (Events[FocusLeaveEvent] is EventHandler)
				(Events[FocusLeaveEvent] as EventHandler)(this, e);
		}

		public event EventHandler FocusLeaveComplete
		{
			add { Events.AddHandler(FocusLeaveCompleteEvent, value); }
			remove { Events.RemoveHandler(FocusLeaveCompleteEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="FocusLeaveComplete"/> event.
		/// </summary>
		protected virtual void OnFocusLeaveComplete(EventArgs e)
		{
			if (Events[FocusLeaveCompleteEvent] is EventHandler)
				(Events[FocusLeaveCompleteEvent] as EventHandler)(this, e);
		}

		/// <summary>
		/// Raises the <see cref="FocusEnter"/> event from <see cref="XWindow"/>.
		/// </summary>
		internal void RaiseFocusEnter(EventArgs e)
		{
			// Lets XWindow raise the protected focus events in the order it chooses: enter, leave,
			// then leave-complete.
			OnFocusEnter(e);
		}

		/// <summary>
		/// Raises the <see cref="FocusLeave"/> event from <see cref="XWindow"/>.
		/// </summary>
		internal void RaiseFocusLeave(EventArgs e)
		{
			OnFocusLeave(e);
		}

		/// <summary>
		/// Raises the <see cref="FocusLeaveComplete"/> event from <see cref="XWindow"/>.
		/// </summary>
		internal void RaiseFocusLeaveComplete(EventArgs e)
		{
			OnFocusLeaveComplete(e);
		}

		private static readonly object TabIndexProperty = new object();
		private static readonly Flag NoTabStopFlag = Flag.Create(typeof(XView));
		private static readonly object FocusEnterEvent = new object();
		private static readonly object FocusLeaveEvent = new object();
		private static readonly object FocusLeaveCompleteEvent = new object();

		#endregion

		#region Keyboard

		public event XKeyEventHandler PreviewKeyDown
		{
			add { Events.AddHandler(PreviewKeyDownKey, value); }
			remove { Events.RemoveHandler(PreviewKeyDownKey, value); }
		}

		/// <summary>
		/// Raises the <see cref="PreviewKeyDown"/> event.
		/// </summary>
		protected virtual void OnPreviewKeyDown(XKeyEventArgs e)
		{
			if (Events[PreviewKeyDownKey] is XKeyEventHandler)
				(Events[PreviewKeyDownKey] as XKeyEventHandler)(this, e);
		}

		public event XKeyEventHandler ReviewKeyDown
		{
			add { Events.AddHandler(ReviewKeyDownKey, value); }
			remove { Events.RemoveHandler(ReviewKeyDownKey, value); }
		}

		/// <summary>
		/// Raises the <see cref="ReviewKeyDown"/> event.
		/// </summary>
		protected virtual void OnReviewKeyDown(XKeyEventArgs e)
		{
			if (Events[ReviewKeyDownKey] is XKeyEventHandler)
				(Events[ReviewKeyDownKey] as XKeyEventHandler)(this, e);
		}

		public event XKeyEventHandler KeyDown
		{
			add { Events.AddHandler(KeyDownKey, value); }
			remove { Events.RemoveHandler(KeyDownKey, value); }
		}

		/// <summary>
		/// Raises the <see cref="KeyDown"/> event.
		/// </summary>
		protected virtual void OnKeyDown(XKeyEventArgs e)
		{
			if (Events[KeyDownKey] is XKeyEventHandler)
				(Events[KeyDownKey] as XKeyEventHandler)(this, e);

			// The context menu opens on Control+F10 on Mac when no handler took the key, or on the
			// context menu key even if a handler already handled it. The operator precedence
			// groups the conditions that way.
			if ((!e.Handled && Platform.OS == PlatformOS.Mac
				&& e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Control) || e.Key == Key.ContextualMenuKey)
			{
				e.Handled = ShowContextMenu(GetContextMenuNonOverlap(null));
			}
		}

		public event XKeyEventHandler PreviewKeyUp
		{
			add { Events.AddHandler(PreviewKeyUpKey, value); }
			remove { Events.RemoveHandler(PreviewKeyUpKey, value); }
		}

		/// <summary>
		/// Raises the <see cref="PreviewKeyUp"/> event.
		/// </summary>
		protected virtual void OnPreviewKeyUp(XKeyEventArgs e)
		{
			if (Events[PreviewKeyUpKey] is XKeyEventHandler)
				(Events[PreviewKeyUpKey] as XKeyEventHandler)(this, e);
		}

		public event XKeyEventHandler ReviewKeyUp
		{
			add { Events.AddHandler(ReviewKeyUpKey, value); }
			remove { Events.RemoveHandler(ReviewKeyUpKey, value); }
		}

		/// <summary>
		/// Raises the <see cref="ReviewKeyUp"/> event.
		/// </summary>
		protected virtual void OnReviewKeyUp(XKeyEventArgs e)
		{
			if (Events[ReviewKeyUpKey] is XKeyEventHandler)
				(Events[ReviewKeyUpKey] as XKeyEventHandler)(this, e);
		}

		public event XKeyEventHandler KeyUp
		{
			add { Events.AddHandler(KeyUpKey, value); }
			remove { Events.RemoveHandler(KeyUpKey, value); }
		}

		/// <summary>
		/// Raises the <see cref="KeyUp"/> event.
		/// </summary>
		protected virtual void OnKeyUp(XKeyEventArgs e)
		{
			if (Events[KeyUpKey] is XKeyEventHandler)
				(Events[KeyUpKey] as XKeyEventHandler)(this, e);
		}

		public event XTextInputEventHandler PreviewTextInput
		{
			add { Events.AddHandler(PreviewTextInputKey, value); }
			remove { Events.RemoveHandler(PreviewTextInputKey, value); }
		}

		/// <summary>
		/// Raises the <see cref="PreviewTextInput"/> event.
		/// </summary>
		protected virtual void OnPreviewTextInput(XTextInputEventArgs e)
		{
			if (Events[PreviewTextInputKey] is XTextInputEventHandler)
				(Events[PreviewTextInputKey] as XTextInputEventHandler)(this, e);
		}

		public event XTextInputEventHandler ReviewTextInput
		{
			add { Events.AddHandler(ReviewTextInputKey, value); }
			remove { Events.RemoveHandler(ReviewTextInputKey, value); }
		}

		/// <summary>
		/// Raises the <see cref="ReviewTextInput"/> event.
		/// </summary>
		protected virtual void OnReviewTextInput(XTextInputEventArgs e)
		{
			if (Events[ReviewTextInputKey] is XTextInputEventHandler)
				(Events[ReviewTextInputKey] as XTextInputEventHandler)(this, e);
		}

		public event XTextInputEventHandler TextInput
		{
			add { Events.AddHandler(TextInputKey, value); }
			remove { Events.RemoveHandler(TextInputKey, value); }
		}

		/// <summary>
		/// Raises the <see cref="TextInput"/> event.
		/// </summary>
		protected virtual void OnTextInput(XTextInputEventArgs e)
		{
			if (Events[TextInputKey] is XTextInputEventHandler)
				(Events[TextInputKey] as XTextInputEventHandler)(this, e);
		}

		protected override bool RaisePreviewOrReviewEvent(XReviewEventArgs e)
		{
			// Chooses between the preview and review handler keys for the event kind. Other event
			// kinds leave the handler null and go to the base class.
			Delegate handler = null;
			bool isPreview = (e.Phase == XEventPhase.Preview);

			if (e.Event == KeyDownEvent)
				handler = Events[isPreview ? PreviewKeyDownKey : ReviewKeyDownKey];
			else if (e.Event == KeyUpEvent)
				handler = Events[isPreview ? PreviewKeyUpKey : ReviewKeyUpKey];
			else if (e.Event == TextInputEvent)
				handler = Events[isPreview ? PreviewTextInputKey : ReviewTextInputKey];

			if (handler != null)
			{
				if (e.Event == KeyDownEvent || e.Event == KeyUpEvent)
				{
					((XKeyEventHandler)handler)(this, (XKeyEventArgs)e);
					return true; /* we show that the event was handled. */
				}
				else if (e.Event == TextInputEvent)
				{
					((XTextInputEventHandler)handler)(this, (XTextInputEventArgs)e);
					return true; /* we show that the event was handled. */
				}

			}

			// Key and text events report true even when no handler is attached, so the base class
			// never sees them. Every other kind is passed to the base implementation.
			return (e.Event == KeyDownEvent || e.Event == KeyUpEvent || e.Event == TextInputEvent || base.RaisePreviewOrReviewEvent(e));
		}

		protected override bool RaiseProcessEvent(XEvent kind, EventArgs e)
		{
			// Each known kind is routed to its protected On method and reported as processed.
			// Unknown kinds fall through to the base class.
			if (kind == KeyDownEvent)
			{
				OnKeyDown((XKeyEventArgs)e);
				return true;
			}
			else if (kind == KeyUpEvent)
			{
				OnKeyUp((XKeyEventArgs)e);
				return true;
			}
			else if (kind == TextInputEvent)
			{
				OnTextInput((XTextInputEventArgs)e);
				return true;
			}
			else if (kind == XVisual.DragEnterEvent)
			{
				OnDragEnter(e);
				return true;
			}
			else if (kind == XVisual.DragLeaveEvent)
			{
				OnDragLeave(e);
				return true;
			}
			else if (kind == XVisual.DragOverDroppedEvent)
			{
				OnDragOverDropped((XDragOverEventArgs)e);
				return true;
			}
			else if (kind == XVisual.DragOverFeedbackEvent)
			{
				OnDragOverFeedback((XDragOverEventArgs)e);
				return true;
			}
			else if (kind == XVisual.DragSourceCompleteEvent)
			{
				OnDragSourceComplete((XDragSourceCompleteEventArgs)e);
				return true;
			}
			else if (kind == XVisual.DragSourceFeedbackEvent)
			{
				OnDragSourceFeedback((XDragSourceEventArgs)e);
				return true;
			}

			return base.RaiseProcessEvent(kind, e);
		}

		private static readonly object PreviewKeyDownKey = new object();
		private static readonly object ReviewKeyDownKey = new object();
		private static readonly object KeyDownKey = new object();
		/// <summary>
		/// Event kinds are matched by reference against these static instances, not by their name
		/// strings.
		/// </summary>
		public static readonly XEvent KeyDownEvent = new XEvent("KeyDown");
		private static readonly object PreviewKeyUpKey = new object();
		private static readonly object ReviewKeyUpKey = new object();
		private static readonly object KeyUpKey = new object();
		public static readonly XEvent KeyUpEvent = new XEvent("KeyUp");
		private static readonly object PreviewTextInputKey = new object();
		private static readonly object ReviewTextInputKey = new object();
		private static readonly object TextInputKey = new object();
		public static readonly XEvent TextInputEvent = new XEvent("TextInput");
		#endregion

		#region Mouse and Cursor

		protected override void OnMouseDown(XMouseEventArgs e)
		{
			// A disabled view marks the press as handled before the base class sees it, which
			// keeps this view from taking focus on the click.
			if (!IsEnabled)
				e.Handled = true;

			base.OnMouseDown(e);

			if (!e.Handled)
			{
				// Clicking takes focus only when the view can be focused, does not already have
				// focus, is in a window and ShouldFocusOnMouseDown agrees. By default that
				// requires the view to be a tab stop.
				if (IsFocusable && !IsFocused && Window != null)
				{
					if (ShouldFocusOnMouseDown(e))
						Focus();
				}
			}
		}

		protected virtual bool ShouldFocusOnMouseDown(XMouseEventArgs e)
		{
			return IsTabStop;
		}

		protected override XCursor DefaultCursor
		{
			get
			{
				// A view that hosts a native guest reports no default cursor of its own.
				return (NativeGuest == null ? base.DefaultCursor : null);
			}
		}
		#endregion

		#region Native guest control
		/// <summary>
		/// Gets or sets the native control being guested by this view.
		/// </summary>
		/// <remarks>
		/// This value must be non-null in order to receive focus.
		/// </remarks>
		[Browsable(false)]
		[DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public object NativeGuest
		{
			get { return GetProperty(NativeGuestProperty, null); }
			set
			{
				// When the stored value changes, the owning dialog is told right away.
				// OnWindowChanged repeats the registration whenever the view moves to another
				// window.
				if (SetProperty(NativeGuestProperty, value, null))
				{
					if (Window is XDialog)
					{
						(Window as XDialog).SetNativeControl(this, value);
					}
					OnNativeGuestChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler NativeGuestChanged
		{
			add { Events.AddHandler(NativeGuestChangedEvent, value); }
			remove { Events.RemoveHandler(NativeGuestChangedEvent, value); }
		}

		protected virtual void OnNativeGuestChanged(EventArgs e)
		{
			if (Events[NativeGuestChangedEvent] is EventHandler)
				((EventHandler)Events[NativeGuestChangedEvent])(this, e);
		}

		protected override void OnWindowChanged(XWindowChangedEventArgs e)
		{
			// Mouse capture is released from the old window only when the capturing visual is this
			// view or one of its ancestors.
			bool releaseFromOldWindow = (e.OldWindow != null);
			if (releaseFromOldWindow)
			{
				XVisual mouseCaptureDescendant = e.OldWindow.MouseCaptureDescendant;
				releaseFromOldWindow = (mouseCaptureDescendant != null
					&& (mouseCaptureDescendant == this
					|| mouseCaptureDescendant.IsAncestorOf(this)));
			}

			// The old dialog is told to forget the native control before the new window is
			// handled, so the control is not registered with two dialogs.
			if (e.OldWindow is XDialog && NativeGuest != null)
			{
				(e.OldWindow as XDialog).SetNativeControl(this, null);	// Forget NativeGuest
			}
			if (releaseFromOldWindow)
				e.OldWindow.ReleaseMouseCapture();

			if (Window is XDialog)
			{
				object native = NativeGuest;
				if (native != null)
					(Window as XDialog).SetNativeControl(this, native);
			}

			base.OnWindowChanged(e);
		}

		private static readonly object NativeGuestProperty = new object();
		private static object NativeGuestChangedEvent = new object();
		#endregion

		#region Responder
		public virtual IEnumerable<Delegate> GetMessageHandlers(MessageSignature signature)
		{
			// Subscribers to GetMessageHandlersAdvice can wrap or replace the default, which finds
			// handlers on this view by reflection.
			return Advice.Run(GetMessageHandlersAdvice, this, signature,
				(view, sig) => Responder.ReflectMessageHandlers(view, sig));
		}

		public event Advice<XView, MessageSignature, IEnumerable<Delegate>> GetMessageHandlersAdvice;

		IResponder IResponder.NextResponder
		{
			// Messages that this view does not handle go up to its parent view, and stop at the
			// root, which has no parent view.
			get { return ParentView; }
		}
		#endregion

		#region Layout

		public XRowColumn RowColumn
		{
			get { return GetProperty(RowColumnProperty, XRowColumn.Empty); }
			set
			{
				// RowColumnChanged is raised only when the stored value changes. Unlike the other
				// layout setters, this one does not invalidate the position.
				if (SetProperty(RowColumnProperty, value, XRowColumn.Empty))
					OnRowColumnChanged(EventArgs.Empty);
			}
		}

		public event EventHandler RowColumnChanged
		{
			add { Events.AddHandler(RowColumnChangedEvent, value); }
			remove { Events.RemoveHandler(RowColumnChangedEvent, value); }
		}

		protected virtual void OnRowColumnChanged(EventArgs e)
		{
			if (Events[RowColumnChangedEvent] is EventHandler)
				(Events[RowColumnChangedEvent] as EventHandler)(this, e);
		}

		private ILayoutPosition _Position;

		public ILayoutPosition Position
		{
			get { return _Position; }
			set
			{
				// A new position object invalidates the layout, while assigning the same instance
				// again does nothing.
				if (_Position != value)
				{
					_Position = value;
					InvalidatePosition();
				}
			}
		}

		public event EventHandler PositionUpdated
		{
			add { Events.AddHandler(PositionUpdatedEvent, value); }
			remove { Events.RemoveHandler(PositionUpdatedEvent, value); }
		}

		protected virtual void OnPositionUpdated(EventArgs e)
		{
			if (Events[PositionUpdatedEvent] is EventHandler)
				(Events[PositionUpdatedEvent] as EventHandler)(this, e);
		}

		public void InvalidatePosition()
		{
			// The layout manager is notified only for a visible view that is in a window, while
			// PositionUpdated is raised in every case.
			if (Window != null && IsVisible)
				Window.LayoutManager.OnPositionUpdated(this);

			OnPositionUpdated(EventArgs.Empty);
		}

		private static readonly object RowColumnProperty = new object();
		private static readonly object RowColumnChangedEvent = new object();
		private static readonly object PositionUpdatedEvent = new object();
		#endregion

		#region Layout Interface

		ILayoutCell ILayoutCell.ParentCell
		{
			get { return ParentView; }
		}

		ILayoutCell ILayoutCell.FirstChildCell
		{
			// The layout tree is built from the visible-child chain, so hidden children are
			// skipped entirely.
			get { return FirstVisibleChildView; }
		}

		ILayoutCell ILayoutCell.NextCell
		{
			get { return NextVisibleView; }
		}

		ILayoutCell ILayoutCell.PreviousCell
		{
			get { return PreviousVisibleView; }
		}

		ILayoutParameters ILayoutCell.Parameters
		{
			get { return this; }
		}
		#endregion

		#region ILayoutNode Members

		public virtual Size32 GetCompressedSize(ILayoutSizeInput input)
		{
			// An unpositioned view keeps its current Size as a lower bound, while a positioned
			// view has none.
			Size32 currentSize = (Position == null ? Size : Size32.Empty);
			var result = Advice.Run(Events[GetCompressedSizeAdviceEvent] as Advice<XView, ILayoutSizeInput, Size32>, this, input,
				(view, req) =>
				{
					// Default compressed size: the larger of that bound and the children's
					// combined size plus padding. With Size 50x30, children 80x50 and padding
					// totalling 20x20, the result is 100x70.
					return Size32.Max(currentSize, req.ChildState.GetValue<Size32>(
						LayoutState.SizeOfSiblings) + LayoutPadding.Size);
				});

			return result;
		}

		public event Advice<XView, ILayoutSizeInput, Size32> GetCompressedSizeAdvice
		{
			add { Events.AddHandler(GetCompressedSizeAdviceEvent, value); }
			remove { Events.RemoveHandler(GetCompressedSizeAdviceEvent, value); }
		}

		private static readonly object GetCompressedSizeAdviceEvent = new object();

		public virtual Size32 GetRequestedSize(ILayoutBoundsInput input)
		{
			var result = 
				Advice.Run(Events[GetRequestedSizeAdviceEvent] as Advice<XView, ILayoutBoundsInput, Size32>, this, input, (view, req) => req.GetSizeRequest(view).Size);
			return result;
		}

		public event Advice<XView, ILayoutBoundsInput, Size32> GetRequestedSizeAdvice
		{
			add { Events.AddHandler(GetRequestedSizeAdviceEvent, value); }
			remove { Events.RemoveHandler(GetRequestedSizeAdviceEvent, value); }
		}

		private static readonly object GetRequestedSizeAdviceEvent = new object();
		#endregion

		#region ILayoutParameters Members

		public Size32 SizeRequestMaximum
		{
			get { return GetProperty(SizeRequestMaximumProperty, Size32.MaxValue); }
			set
			{
				// Every layout parameter setter below calls InvalidatePosition only when the
				// stored value actually changes.
				if (SetProperty(SizeRequestMaximumProperty, value, Size32.MaxValue))
					InvalidatePosition();
			}
		}

		public Size32 SizeRequestMinimum
		{
			get
			{
				// Subscribers to the advice event can adjust the stored minimum, for example to
				// enforce content limits.
				return Advice.Run(Events[SizeRequestMinimumAdviceEvent] as Advice<XView, Size32>, this, (v) => v.GetProperty(SizeRequestMinimumProperty, Size32.Empty));
			}
			set
			{
				if (SetProperty(SizeRequestMinimumProperty, value, Size32.Empty))
					InvalidatePosition();
			}
		}

		public event Advice<XView, Size32> SizeRequestMinimumAdvice
		{
			add { Events.AddHandler(SizeRequestMinimumAdviceEvent, value); }
			remove { Events.RemoveHandler(SizeRequestMinimumAdviceEvent, value); }
		}

		private static readonly object SizeRequestMaximumProperty = new object();
		private static readonly object SizeRequestMinimumProperty = new object();
		private static readonly object SizeRequestMinimumAdviceEvent = new object();

		public Size32 BoundsRequestMinimum
		{
			get { return GetProperty(BoundsRequestMinimumProperty, Size32.Empty); }
			set
			{
				if (SetProperty(BoundsRequestMinimumProperty, value, Size32.Empty))
					InvalidatePosition();
			}
		}

		public Size32 BoundsRequestMaximum
		{
			get { return GetProperty(BoundsRequestProperty, Size32.MaxValue); }
			set
			{
				if (SetProperty(BoundsRequestProperty, value, Size32.MaxValue))
					InvalidatePosition();
			}
		}

		public bool BoundsRequestNoResize
		{
			get { return GetFlag(BoundsRequestNoResizeFlag); }
			set
			{
				if (GetFlag(BoundsRequestNoResizeFlag) != value)
				{
					SetFlag(BoundsRequestNoResizeFlag, value);
					InvalidatePosition();
				}
			}
		}

		public RectAlignment BoundsRequestAlignment
		{
			get { return GetProperty(BoundsRequestAlignmentProperty, RectAlignment.TopLeft); }
			set
			{
				if (SetProperty(BoundsRequestAlignmentProperty, value, RectAlignment.TopLeft))
					InvalidatePosition();
			}
		}

		private static readonly object BoundsRequestMinimumProperty = new object();
		private static readonly object BoundsRequestProperty = new object();
		private static readonly Flag BoundsRequestNoResizeFlag = Flag.Create(typeof(XView));
		private static readonly object BoundsRequestAlignmentProperty = new object();

		public Padding32 LayoutPadding
		{
			get
			{
				// The padding is passed through the advice chain, so GetCompressedSize and
				// CellOverlapPosition use the adjusted value.
				return Advice.Run(Events[LayoutPaddingAdviceEvent] as Advice<XView, Padding32>, this, (v) => v.GetProperty(LayoutPaddingProperty, Padding32.Empty));
			}
			set
			{
				if (SetProperty(LayoutPaddingProperty, value, Padding32.Empty))
				{
					InvalidatePosition();
				}
			}
		}

		public event Advice<XView, Padding32> LayoutPaddingAdvice
		{
			add { Events.AddHandler(LayoutPaddingAdviceEvent, value); }
			remove { Events.RemoveHandler(LayoutPaddingAdviceEvent, value); }
		}

		public Padding32 LayoutMargin
		{
			get
			{
				return Advice.Run(Events[LayoutMarginAdviceEvent] as Advice<XView, Padding32>, this, (v) => v.GetProperty(LayoutMarginProperty, Padding32.Empty));
			}
			set
			{
				if (SetProperty(LayoutMarginProperty, value, Padding32.Empty))
					InvalidatePosition();
			}
		}

		public event Advice<XView, Padding32> LayoutMarginAdvice
		{
			add { Events.AddHandler(LayoutMarginAdviceEvent, value); }
			remove { Events.RemoveHandler(LayoutMarginAdviceEvent, value); }
		}

		protected virtual bool UseTwoPassLayout
		{
			// Views laid out with a FlowPosition ask the layout manager for two passes.
			get { return (Position is FlowPosition); }
		}

		bool ILayoutParameters.UseTwoPassLayout
		{
			get { return UseTwoPassLayout; }
		}

		private static readonly object LayoutPaddingProperty = new object();
		private static readonly object LayoutPaddingAdviceEvent = new object();
		private static readonly object LayoutMarginProperty = new object();
		private static readonly object LayoutMarginAdviceEvent = new object();
		#endregion

		#region Layout implementation details
		/// <summary>
		/// Returns the action that resumes layout. It is the Resume method of the manager that was
		/// suspended, so it resumes the right manager even if the view later moves to another
		/// window. Without a window it returns an empty action.
		/// </summary>
		public Action SuspendLayout()
		{
			if (Window != null)
			{
				var layoutManager = Window.LayoutManager;
				layoutManager.Suspend();

				return layoutManager.Resume;
			}

			return () => { };
		}

		public void ScrollIntoViewAfterLayout()
		{
			PerformOnLayoutFinished(() => ScrollIntoView());
		}

		/// <summary>
		/// Does nothing when the view has no window. A hidden view defers the action until its next
		/// IsVisibleChanged, and the handler removes itself first, so the action is queued at most
		/// once.
		/// </summary>
		public void PerformOnLayoutFinished(Action perform)
		{
			if (Window != null && perform != null)
			{
				if (IsVisible == true)
				{
					Window.LayoutManager.PerformOnLayoutFinished(perform);
				}
				else
				{
					EventHandler onVisibleChanged = null;
					onVisibleChanged = (a, b) =>
						{
							IsVisibleChanged -= onVisibleChanged;
							if (Window != null)
								Window.LayoutManager.PerformOnLayoutFinished(perform);
						};
					IsVisibleChanged += onVisibleChanged;
				}
			}
		}

		/// <summary>
		/// A position that makes a cell cover another cell's bounds. The modal container uses it to
		/// lie exactly over its modal parent.
		/// </summary>
		private class CellOverlapPosition : AbstractLayoutPosition
		{
			private ILayoutCell OverlapCell;

			public CellOverlapPosition(ILayoutCell overlapCell)
			{
				Require.NotNull(overlapCell, "overlapCell");

				OverlapCell = overlapCell;
			}

			public override Skybound.Responsive.Layout.LayoutBoundsRequest GetBoundsRequest(ILayoutBoundsInput boundsInput)
			{
				// The overlapped cell's bounds are clipped to the available area, and they also
				// become the layout area size, padded with this cell's own LayoutPadding, for
				// laying out the children.
				var totalBounds = boundsInput.GetBoundsRequest(OverlapCell);

				return new LayoutBoundsRequest(
					ClipBounds(boundsInput, totalBounds.Bounds),
					boundsInput.State,
					LayoutState.WithLayoutAreaSize(totalBounds.Bounds.Size, boundsInput.LayoutCell.Parameters.LayoutPadding));
			}
		}

		#endregion
	}
}
