/*
 * Tree node view that shows a row of column views and, beneath a disclosure triangle, its own
 * child nodes. Changes to the ColumnViews and Nodes collections are pushed through subscriptions
 * in the constructor into two private container views, which are created on demand and dropped
 * when empty. The node tracks a primary column that follows focus and passes edit mode and content
 * editability down to its descendant views. It signals InitializeChildNodes once, the first time
 * the triangle opens or EnsureChildNodesInitialized is called, and collapsing while focus is
 * inside moves focus and caret to a visible element.
 */
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective;
using Skybound.Selective.Hierarchy;
using System;
using System.Linq;

namespace Skybound.XApp
{
    public class XTreeNode : XExpandableView, IXTreeNodeContainer, IXEditMode, IXContentEditable
    {
        public XTreeNode()
        {
            CollapsedHeight = 1;

            // Each batch of node revisions goes into an ExpandableChildView, created on first use
            // and placed at the top of the stack. Once it holds no nodes it is removed, and the
            // triangle is hidden whenever there are no child nodes to disclose.
            Nodes.GetSelector().Subscribe(nodeEnumerator =>
                {
                    var expandableChild = ExpandableChild as ExpandableChildView;
                    if (expandableChild == null)
                    {
                        ExpandableChild = expandableChild = new ExpandableChildView { Position = StackPosition.Top };
                    }
                    expandableChild.Nodes.ApplyRevisionsFromEnumerator(nodeEnumerator);
                    if (expandableChild != null && expandableChild.Nodes.Count == 0) ExpandableChild = null;
                    DisclosureTriangle.Hidden = ExpandableChild == null;
                });

            // Column revisions are applied one at a time, so the count checked after each reflects
            // that step. Inserted columns gain a FocusEnter handler and removed ones lose it. The
            // primary column is recalculated when the first column arrives or when a revision
            // touches the current primary.
            ColumnViews.GetSelector().Subscribe(columnEnumerator =>
            {
                var displayChild = DisplayChild as DisplayChildView;
                bool isPrimaryChanged = false;

                if (displayChild == null)
                {
                    DisplayChild = displayChild = new DisplayChildView { Position = StackPosition.Top };
                }

                while (columnEnumerator.MoveNext())
                {
                    var revision = columnEnumerator.GetRevision();

                    if (revision.IsInsert())
                    {
                        revision.Item.FocusEnter += ColumnView_FocusEnter;
                    }
                    else if (revision.IsRemove())
                    {
                        revision.Item.FocusEnter -= ColumnView_FocusEnter;
                    }

                    displayChild.ExposedProtectedViews.ApplyRevisions(new[] { revision });

                    var isOnlyItem = displayChild.ExposedProtectedViews.Count == 1 && revision.IsInsert();

                    if (isOnlyItem)
                    {
                        isPrimaryChanged = true;
                    }
                    else if (PrimaryColumn == revision.Item)
                    {
                        isPrimaryChanged = true;
                    }
                }

                // With no columns left the display child is dropped; otherwise the primary column
                // becomes whichever child currently has focus, or the first column when none does.
                if (displayChild.ExposedProtectedViews.Count == 0)
                {
                    DisplayChild = null;
                }
                else if (isPrimaryChanged)
                {
                    PrimaryColumn = displayChild.FocusedChild ?? displayChild.ExposedProtectedViews.FirstOrDefault();
                }
            });

            Position = StackPosition.Top;
            DisclosureTriangle.Hidden = true;
            DisclosureTriangle.IsOpenChanged += DisclosureTriangle_IsOpenChanged;
        }

        /// <summary>
        /// A column gaining focus becomes primary. The sender is cast with as, so a sender that is
        /// not an XView clears PrimaryColumn.
        /// </summary>
        private void ColumnView_FocusEnter(object sender, EventArgs e)
        {
            PrimaryColumn = sender as XView;
        }

        private XView _DisplayChild;
        private static readonly object DisplayChildChangedEvent = new object();

        /// <summary>
        /// Kept at index 0 of ProtectedViews, so the column row comes before any other protected
        /// view. Replacing it removes the old view first, and DisplayChildChanged fires only on an
        /// actual change.
        /// </summary>
        public XView DisplayChild
        {
            get { return _DisplayChild; }
            private set
            {
                if (_DisplayChild != value)
                {
                    if (_DisplayChild != null) ProtectedViews.Remove(_DisplayChild);
                    if (value != null) ProtectedViews.Insert(0, value);
                    _DisplayChild = value;
                    OnDisplayChildChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler DisplayChildChanged
        {
            add { base.Events.AddHandler(DisplayChildChangedEvent, value); }
            remove { base.Events.RemoveHandler(DisplayChildChangedEvent, value); }
        }

        protected virtual void OnDisplayChildChanged(EventArgs e)
        {
            var handler = base.Events[DisplayChildChangedEvent] as EventHandler;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Channel whose value is read from DisplayChild and refreshed whenever DisplayChildChanged
        /// fires.
        /// </summary>
        public IChannel<XView> DisplayChildChannel()
        {
            return Channel.Create(() => DisplayChild, h => DisplayChildChanged += h, h => DisplayChildChanged -= h);
        }

        public IChannel<Rect32> ColumnSelectionBoundsChannel()
        {
            // Follows the offset bounds of the column picked by First with an IsEnabled-based
            // channel, updating as the columns or their enablement change.
            var selectionL = Channel.SelectMany(ColumnViews.GetSelector().First(v => Channel.Create(() => v.IsEnabled, h => v.IsEnabledChanged += h, h => v.IsEnabledChanged -= h)), v => XVisual.OffsetBoundsChannel(v));

            // Emits null when there is no displayed child.
            var firstL = Channel.SelectMany(DisplayChildChannel(), (Func<XView, IChannel<Rect32>>)XVisual.OffsetBoundsChannel);

            // Insets the result by 2 pixels on the left and 1 pixel on the right so that the selection stroke is visible and fully legible.
            var resultL = Channel.Zip(firstL, selectionL, (a, b) => Rect32.FromLTRB(a.Left + b.Left - 2, a.Top, a.Right - 1, a.Bottom));
            // Example: display child bounds with left 10 and right 300, and a selected column with
            // left 40, give left 10 + 40 - 2 = 48 and right 299. Top and bottom come from the
            // display child.
            return resultL;
        }

        private object _DataItem;
        private static readonly object DataItemChangedEvent = new object();

        /// <summary>
        /// A change is decided by reference comparison, and DataItemChanged fires only when a
        /// different object is assigned.
        /// </summary>
        public object DataItem
        {
            get { return _DataItem; }
            set
            {
                if (_DataItem != value)
                {
                    _DataItem = value;
                    OnDataItemChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler DataItemChanged
        {
            add { base.Events.AddHandler(DataItemChangedEvent, value); }
            remove { base.Events.RemoveHandler(DataItemChangedEvent, value); }
        }

        protected virtual void OnDataItemChanged(EventArgs e)
        {
            if (base.Events[DataItemChangedEvent] != null) (base.Events[DataItemChangedEvent] as EventHandler)(this, e);
        }

        public IChannel<object> DataItemChannel()
        {
            return Channel.Create(() => DataItem, h => DataItemChanged += h, h => DataItemChanged -= h);
        }

        public IChannel<TDataItem> DataItemChannelOfType<TDataItem>() where TDataItem : class
        {
            // Same as DataItemChannel, but yields null when the item is not a TDataItem.
            return Channel.Create(() => DataItem as TDataItem, h => DataItemChanged += h, h => DataItemChanged -= h);
        }

        private SelectableCollection<XView> _ColumnViews;

        public SelectableCollection<XView> ColumnViews
        {
            get
            {
                // Created on first access with a predicate that is true only for non-null views
                // without a ParentVisual.
                return _ColumnViews ?? (_ColumnViews = new SelectableCollection<XView>(column => column != null && column.ParentVisual == null));
            }
        }

        private XView _PrimaryColumn;
        private static readonly object PrimaryColumnChangedEvent = new object();

        public XView PrimaryColumn
        {
            get { return _PrimaryColumn; }
            // The setter is private: changes come from column revisions and focus. A repaint is
            // requested before PrimaryColumnChanged fires.
            private set
            {
                if (_PrimaryColumn != value)
                {
                    _PrimaryColumn = value;
                    RequestRepaint();
                    OnPrimaryColumnChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler PrimaryColumnChanged
        {
            add { base.Events.AddHandler(PrimaryColumnChangedEvent, value); }
            remove { base.Events.RemoveHandler(PrimaryColumnChangedEvent, value); }
        }

        protected virtual void OnPrimaryColumnChanged(EventArgs e)
        {
            if (base.Events[PrimaryColumnChangedEvent] != null) (base.Events[PrimaryColumnChangedEvent] as EventHandler)(this, e);
        }

        public IChannel<XView> PrimaryColumnChannel()
        {
            return Channel.Create(() => PrimaryColumn, h => PrimaryColumnChanged += h, h => PrimaryColumnChanged -= h);
        }

        private bool _IsPrimary;

        public bool IsPrimary
        {
            get { return _IsPrimary; }
        }

        /// <summary>
        /// Only the change to non-primary has an effect: once the pending layout finishes, every
        /// column supporting caret navigation moves its caret to the beginning.
        /// </summary>
        internal void SetIsPrimary(bool isPrimary)
        {
            if (_IsPrimary != isPrimary)
            {
                _IsPrimary = isPrimary;
                if (!isPrimary)
                {
                    // Reset caret to beginning
                    PerformOnLayoutFinished(() =>
                    {
                        foreach (var caretNavigation in ColumnViews.OfType<IXCaretNavigation>())
                            caretNavigation.MoveCaretTo(XCaretFlags.Beginning, Point32.Empty);
                    });
                }
            }
        }

        private SelectableCollection<XTreeNode> _Nodes;

        public SelectableCollection<XTreeNode> Nodes
        {
            get
            {
                // Same lazy creation and parent-free predicate as ColumnViews, applied to child
                // nodes.
                return _Nodes ?? (_Nodes = new SelectableCollection<XTreeNode>(node => node != null && node.ParentVisual == null));
            }
        }

        public override Size32 GetCompressedSize(ILayoutSizeInput input)
        {
            var siblingsSize = input.ChildState.GetValue(LayoutState.SizeOfSiblings);
            // The collapsed height tracks the display child's requested height, or 0 when there is
            // none, so a closed node is as tall as its column row or the triangle, whichever is
            // larger.
            SetCollapsedHeight(DisplayChild != null ? input.GetSizeRequest(DisplayChild).Size.Height : 0, false);
            // Width is the siblings', as the layout padding already reserves the triangle's width;
            // height is the larger of the triangle and either the siblings' height when open or
            // the collapsed height when closed, plus padding.
            return new Size32(siblingsSize.Width, Math.Max(DisclosureTriangle.Height, DisclosureTriangle.IsOpen ? siblingsSize.Height : CollapsedHeight)) + LayoutPadding.Size;
        }

        private static readonly Flag EditModeFlag = Flag.Create(typeof(XTreeNode));
        private static readonly object EditModeChangedEvent = new object();

        /// <summary>
        /// Stored as a flag. The setter is private and is reached through IXEditMode or by
        /// inheriting the value from the parent.
        /// </summary>
        public bool EditMode
        {
            get { return GetFlag(EditModeFlag); }
            private set
            {
                if (GetFlag(EditModeFlag) != value)
                {
                    SetFlag(EditModeFlag, value);
                    OnEditModeChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler EditModeChanged
        {
            add { base.Events.AddHandler(EditModeChangedEvent, value); }
            remove { base.Events.RemoveHandler(EditModeChangedEvent, value); }
        }

        protected virtual void OnEditModeChanged(EventArgs e)
        {
            // Pushes the new value to every IXEditMode view in AllViews. ToList copies the views
            // before any setter runs.
            foreach (var view in AllViews.OfType<IXEditMode>().ToList())
            {
                view.EditMode = EditMode;
            }
            var handler = base.Events[EditModeChangedEvent] as EventHandler;
            if (handler != null) handler(this, e);
        }

        bool IXEditMode.EditMode
        {
            get { return EditMode; }
            set { EditMode = value; }
        }

        /// <summary>
        /// Stored inverted, so a cleared flag reads as editable.
        /// </summary>
        private static readonly Flag NotContentEditableFlag = Flag.Create(typeof(XTreeNode));
        private static readonly object ContentEditableChangedEvent = new object();

        public bool ContentEditable
        {
            get { return !GetFlag(NotContentEditableFlag); }
            private set
            {
                if (GetFlag(NotContentEditableFlag) != !value)
                {
                    SetFlag(NotContentEditableFlag, !value);
                    OnContentEditableChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler ContentEditableChanged
        {
            add { base.Events.AddHandler(ContentEditableChangedEvent, value); }
            remove { base.Events.RemoveHandler(ContentEditableChangedEvent, value); }
        }

        protected virtual void OnContentEditableChanged(EventArgs e)
        {
            foreach (var view in AllViews.OfType<IXContentEditable>().ToList())
            {
                view.ContentEditable = ContentEditable;
            }
            var handler = base.Events[ContentEditableChangedEvent] as EventHandler;
            if (handler != null) handler(this, e);
        }

        bool IXContentEditable.ContentEditable
        {
            get { return ContentEditable; }
            set { ContentEditable = value; }
        }

        protected override void OnParentVisualChanged(EventArgs e)
        {
            base.OnParentVisualChanged(e);
            // After reparenting, both modes are taken from the new parent through IfNotNull when
            // it implements the matching interface.
            EditMode = (ParentVisual as IXEditMode).IfNotNull(em => em.EditMode);
            ContentEditable = (ParentVisual as IXContentEditable).IfNotNull(ce => ce.ContentEditable);
        }

        public bool IsOpen
        {
            get { return DisclosureTriangle.IsOpen; }
            set { DisclosureTriangle.IsOpen = value; }
        }

        /// <summary>
        /// Holds the child nodes. Like DisplayChildView, it copies both modes from its parent when
        /// attached.
        /// </summary>
        private class ExpandableChildView : XAbstractTreeView
        {
            protected override void OnParentVisualChanged(EventArgs e)
            {
                base.OnParentVisualChanged(e);
                EditMode = (ParentVisual as IXEditMode).IfNotNull(em => em.EditMode);
                ContentEditable = (ParentVisual as IXContentEditable).IfNotNull(ce => ce.ContentEditable);
            }
        }

        /// <summary>
        /// Holds the column views as protected views, and ExposedProtectedViews lets the node apply
        /// column revisions to them.
        /// </summary>
        private class DisplayChildView : XViewWithEditMode
        {
            protected override Boolean UseProtectedViews
            {
                get { return true; }
            }

            public SelectableCollection<XView> ExposedProtectedViews
            {
                get { return base.ProtectedViews; }
            }

            protected override void OnParentVisualChanged(EventArgs e)
            {
                base.OnParentVisualChanged(e);
                EditMode = (ParentVisual as IXEditMode).IfNotNull(em => em.EditMode);
                ContentEditable = (ParentVisual as IXContentEditable).IfNotNull(ce => ce.ContentEditable);
            }
        }

        private static readonly Flag ChildNodesInitializedFlag = Flag.Create(typeof(XTreeNode));
        /// <summary>
        /// Handlers are registered with this node as sender, and EnsureChildNodesInitialized
        /// signals completion.
        /// </summary>
        private OperationCompleteEventHandler _InitializeChildNodes;

        public event EventHandler InitializeChildNodes
        {
            add { _InitializeChildNodes.AddHandler(value, this, EventArgs.Empty); }
            remove { _InitializeChildNodes.RemoveHandler(value); }
        }

        public bool AreChildNodesInitialized
        {
            get { return GetFlag(ChildNodesInitializedFlag); }
        }

        public void EnsureChildNodesInitialized()
        {
            // The flag is set before signalling, so completion is signalled at most once per node,
            // even if a handler calls back into this method.
            if (!GetFlag(ChildNodesInitializedFlag))
            {
                SetFlag(ChildNodesInitializedFlag, true);
                _InitializeChildNodes.SetComplete(this, EventArgs.Empty);
            }
        }

        private void DisclosureTriangle_IsOpenChanged(object sender, XEventOriginEventArgs e)
        {
            // Opening the triangle is what triggers lazy child initialization.
            if (DisclosureTriangle.IsOpen) EnsureChildNodesInitialized();

            // Collapsing hides the child nodes, so focus inside them has to move to a visible
            // element.
            if (!IsOpen && ContainsFocus)
            {
                var focusedDescendant = FocusedDescendant as IXCaretNavigation;
                
                // Get the old navigation point in order to place caret into correct row in the new focus target.
                var navigationPoint = focusedDescendant.IfNotNull(n => (n as XView).Translate(XTranslation.LocalToWindow, n.NavigationPoint));

                // First try moving focus to child.  If that fails, move focus to next element.
                if (FocusFirstChild() || FocusNext(true))
                {
                    var focusedDescendant2 = FocusedDescendant as IXCaretNavigation;

                    // Move caret to bottom row of newly focused element.
                    if (focusedDescendant != null && focusedDescendant2 != null)
                    {
                        focusedDescendant2.MoveCaretTo(XCaretFlags.BottomRow, (focusedDescendant2 as XView).Translate(XTranslation.WindowToLocal, navigationPoint));
                    }
                }
            }
            else if (IsOpen && e.EventOrigin == XEventOrigin.UserInteraction)
            {
                // Only an opening started by the user scrolls, and only after layout has placed
                // the children.
                ScrollIntoViewAfterLayout();
            }
        }

        /// <summary>
        /// Opens every ancestor tree node up to and including the one whose parent view is an
        /// XTreeView. Layout is suspended so that one commit covers all the changes, and the method
        /// returns this for chaining.
        /// </summary>
        public XTreeNode ExpandAllAncestors()
        {
            var commit = SuspendLayout();

            foreach (var node in this.Ancestors().OfType<XTreeNode>())
            {
                node.DisclosureTriangle.IsOpen = true;

                if (node.ParentView is XTreeView) break;
            }

            commit();

            return this;
        }
    }
}
