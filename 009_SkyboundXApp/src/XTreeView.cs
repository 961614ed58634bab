using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective;
using Skybound.Selective.Hierarchy;

namespace Skybound.XApp
{
    /// <summary>
    /// A view that contains a hierarchy of <see cref="XTreeNode"/> and related views.
    /// </summary>
    public class XTreeView : XAbstractTreeView
    {
        private static readonly KeyValueComponent.Flag SpreadSheetBehaviorFlag = KeyValueComponent.Flag.Create(typeof(XTreeView));

        /// <summary>
        /// Creates an instance of <see cref="XTreeView"/>.
        /// </summary>
        public XTreeView()
        {
            // Keeps PrimaryNode following keyboard focus. When the focused view is not inside a
            // node (the channel yields nothing), the node that held focus when the tree last lost
            // focus is reused, but only while it is still a descendant of this tree.
            FocusedNodeChannel().SubscribeLatest(opt =>
            {
                XTreeNode newNode = opt.GetValueOrDefault(null);
                if (newNode == null && _LastFocusedNode != null && _LastFocusedNode.Ancestors().Contains(this))
                {
                    newNode = _LastFocusedNode;
                }

                if (!(newNode == PrimaryNode))
                {
                    SetPrimaryNodePrivate(newNode);
                }
            });
        }

        XTreeNode _LastFocusedNode;
        protected override void OnFocusLeave(EventArgs e)
        {
            // Records the node owning the focused view so the focus subscription can restore it as
            // the primary node. A focused view that is itself a node is taken directly.
            _LastFocusedNode = FocusedDescendant.IfNotNull(fn => fn as XTreeNode ?? fn.FirstAncestorOfType<XTreeNode>());

            base.OnFocusLeave(e);
        }

        #region Edit Mode

        public new bool EditMode
        {
            get { return base.EditMode; }
            set { base.EditMode = value; }
        }

        public new bool ContentEditable
        {
            get { return base.ContentEditable; }
            set { base.ContentEditable = value; }
        }

        public bool SpreadSheetBehavior
        {
            get { return GetFlag(SpreadSheetBehaviorFlag); }
            set
            {
                if (GetFlag(SpreadSheetBehaviorFlag) != value)
                {
                    SetFlag(SpreadSheetBehaviorFlag, value);
                    if (ContainsMouse) RaiseMouseQuery();
                    if (EditMode) RequestRepaint(SelectionBounds);
                }
            }
        }

        bool EditModeWhenKeySelectionBegan;

        /// <summary>
        /// Allows the tree view to cancel the edit session.
        /// </summary>
        protected virtual void OnEditSessionCancelled()
        {
        }

        /// <summary>
        /// With spreadsheet behaviour on, leaves edit mode when a successful command moves the
        /// primary node, so editing does not follow into another row. Otherwise the command runs
        /// unchanged. Throws if command is null.
        /// </summary>
        public bool CancelEditSessionOnPrimaryNodeChanged(Func<bool> command)
        {
            Require.NotNull(command, "command");

            if (SpreadSheetBehavior)
            {
                var oldPrimaryNode = PrimaryNode;

                bool result = command();

                if (result && PrimaryNode != oldPrimaryNode)
                {
                    EditMode = false;
                }

                return result;
            }
            else
            {
                return command();
            }
        }

        #endregion

        #region Cancel Operation

        public override bool CanCancelOperation()
        {
            return true;
        }

        /// <summary>
        /// Escape-style toggle: leaves edit mode (first letting subclasses cancel the session when
        /// content is editable) or enters it. On entry the selection is rebuilt around the current
        /// primary node.
        /// </summary>
        public override bool CancelOperation()
        {
            if (ContentEditable && EditMode)
            {
                OnEditSessionCancelled();
            }

            EditMode = !EditMode;

            if (EditMode)
            {
                // Called with the same node, so no change event fires. It only rebuilds the
                // selection from the anchor or resets it to the primary node.
                SetPrimaryNodePrivate(PrimaryNode);
            }

            return true;
        }

        #endregion

        #region Move Up And Down

        /// <summary>
        /// Determines if <see cref="MoveUp"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveUp()
        {
            return ContainsFocus;
        }

        /// <summary>
        /// Moves the focus up one visual node.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        public virtual bool MoveUp()
        {
            return CancelEditSessionOnPrimaryNodeChanged(() =>
                MoveUpOrDown(FocusedDescendant, Direction.Backward, false)
            );
        }

        /// <summary>
        /// Determines if <see cref="MoveDown"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveDown()
        {
            return ContainsFocus;
        }

        /// <summary>
        /// Moves the focus down one visual node.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        public virtual bool MoveDown()
        {
            return CancelEditSessionOnPrimaryNodeChanged(() =>
                MoveUpOrDown(FocusedDescendant, Direction.Forward, false)
            );
        }

        /// <summary>
        /// Moves focus to the previous or next row, keeping the caret's horizontal position. Unless
        /// neverForward is set, a caret that is not on its top row (going back) or bottom row
        /// (going forward) blocks the move with false, leaving line movement inside the text to the
        /// editor.
        /// </summary>
        private bool MoveUpOrDown(XView target, Direction direction, bool neverForward)
        {
            if (target == null)
            {
                return false;
            }

            var caretTarget = target as IXCaretNavigation;
            if (caretTarget != null && !neverForward)
            {
                if ((direction == Direction.Backward && (caretTarget.CaretFlags & XCaretFlags.TopRow) == 0) ||
                    (direction == Direction.Forward && (caretTarget.CaretFlags & XCaretFlags.BottomRow) == 0))
                {
                    return false;
                }
            }

            // The caret point is captured in tree coordinates before focus moves, because the
            // source view's coordinate space no longer applies afterwards.
            var originalCaretPoint = caretTarget.IfNotNull(nav => new Point32?(TranslateToLocal(target, nav.NavigationPoint)));

            // The focused view is normally a column inside a node, so the move starts from its
            // parent. A view that is first at the top of the stack and has no previous sibling is
            // used directly.
            var currentNodeView = target.Position == StackPosition.Top && target.PreviousView == null ? target : target.ParentView;
            var moved = currentNodeView.FocusNext(direction == Direction.Forward, this, false);
            if (moved && originalCaretPoint != null)
            {
                var newFocusedNodeView = FocusedDescendant;
                var translated = newFocusedNodeView.TranslateToLocal(this, (Point32)originalCaretPoint);

                // After landing on a new row, steps left or right through its columns until the
                // column under the old caret X is focused, or no further column exists. A negative
                // X means the point lies left of the landed column.
                if (translated.X < 0)
                {
                    while (translated.X < 0)
                    {
                        if (!newFocusedNodeView.FocusNext(false, newFocusedNodeView.ParentView, false)) break;
                        newFocusedNodeView = FocusedDescendant;
                        translated = newFocusedNodeView.TranslateToLocal(this, (Point32)originalCaretPoint);
                    }
                }
                else
                {
                    while (translated.X >= newFocusedNodeView.Width)
                    {
                        if (!newFocusedNodeView.FocusNext(true, newFocusedNodeView.ParentView, false)) break;
                        newFocusedNodeView = FocusedDescendant;
                        translated = newFocusedNodeView.TranslateToLocal(this, (Point32)originalCaretPoint);
                    }
                }

                var caretNav = newFocusedNodeView as IXCaretNavigation;
                if (caretNav != null)
                {
                    // The caret enters the new row on the edge facing the direction travelled: the
                    // top row when moving down, the bottom row when moving up.
                    caretNav.MoveCaretTo(direction == Direction.Forward ? XCaretFlags.TopRow : XCaretFlags.BottomRow, translated);
                }
            }

            return moved;
        }

        #endregion

        #region Move Left And Right

        /// <summary>
        /// Determines if <see cref="MoveLeft"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveLeft()
        {
            return ContainsFocus;
        }

        /// <summary>
        /// Moves the focus to the left.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        public virtual bool MoveLeft()
        {
            return CanMoveLeft() && MoveLeftOrRight(FocusedDescendant, Direction.Left);
        }

        /// <summary>
        /// Determines if <see cref="MoveWordLeft"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveWordLeft()
        {
            return ContainsFocus;
        }

        /// <summary>
        /// Moves the focus word by word to the left if on a component that supports word movement.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        public virtual bool MoveWordLeft()
        {
            return CanMoveWordLeft() && MoveWordLeftOrRight(FocusedDescendant, Direction.Left);
        }

        /// <summary>
        /// Determines if <see cref="MoveRight"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveRight()
        {
            return ContainsFocus;
        }

        /// <summary>
        /// Moves the focus to the right.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        public virtual bool MoveRight()
        {
            return CanMoveRight() && MoveLeftOrRight(FocusedDescendant, Direction.Right);
        }

        /// <summary>
        /// Determines if <see cref="MoveWordRight"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveWordRight()
        {
            return ContainsFocus;
        }

        /// <summary>
        /// Moves the focus word by word to the right if on a component that supports word movement.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        public virtual bool MoveWordRight()
        {
            return CanMoveWordRight() && MoveWordLeftOrRight(FocusedDescendant, Direction.Right);
        }

        bool MoveWordLeftOrRight(XView target, Direction direction)
        {
            // Word movement crosses into another column only in edit mode and only from a caret
            // already at the matching edge. Otherwise it returns false and the key falls through
            // to the editor.
            return EditMode && (target as IXCaretNavigation).IfNotNull(nav => (nav.CaretFlags & (direction == Direction.Left ? XCaretFlags.Beginning : XCaretFlags.End)) != XCaretFlags.None) &&
                MoveLeftOrRight(target, direction);
        }

        /// <summary>
        /// Outside edit mode, Left first moves to a previous column. From the first column it
        /// collapses the selection, without letting the parent collapse. Right moves to the next
        /// column, or expands from the last one, and returns true even when nothing happened so the
        /// key stays consumed. In edit mode focus only leaves a column once the caret sits at its
        /// beginning or end.
        /// </summary>
        private bool MoveLeftOrRight(XView target, Direction direction)
        {
            if (target == null)
            {
                return false;
            }

            if (EditMode)
            {
                var caretNav = target as IXCaretNavigation;
                if (caretNav != null)
                {
                    if (((direction == Direction.Right && ((caretNav.CaretFlags & XCaretFlags.End) == XCaretFlags.End)) ||
                        (direction == Direction.Left && ((caretNav.CaretFlags & XCaretFlags.Beginning) == XCaretFlags.Beginning))) &&
                        target.FocusNext(direction == Direction.Right, this, false))
                    {
                        var focusedCaretNav = FocusedDescendant as IXCaretNavigation;
                        if (focusedCaretNav != null)
                        {
                            // The caret enters the new column on the side it came from, so
                            // repeated presses keep moving in the same direction.
                            focusedCaretNav.MoveCaretTo(direction == Direction.Right ? XCaretFlags.Beginning : XCaretFlags.End, caretNav.NavigationPoint);
                        }

                        return true;
                    }
                }
            }
            else if (direction == Direction.Left)
            {
                var ancestor = target as XTreeNode ?? target.FirstAncestorOfType<XTreeNode>();
                if (ancestor != null)
                {
                    if (ancestor.ColumnViews.IndexOf(target) > 0)
                    {
                        if (target.FocusNext(false, target.ParentView, false))
                        {
                            return true;
                        }
                    }

                    CollapseOrExpandSelection(false, false);
                    return true;
                }
            }
            else if (direction == Direction.Right)
            {
                var ancestor = target as XTreeNode ?? target.FirstAncestorOfType<XTreeNode>();
                if (ancestor != null)
                {
                    if (ancestor.ColumnViews.IndexOf(target) < ancestor.ColumnViews.Count - 1)
                    {
                        if (target.FocusNext(true, target.ParentView, false))
                        {
                            return true;
                        }
                    }

                    if (CanExpandSelection())
                    {
                        ExpandSelection();
                    }
                }

                return true;
            }

            return false;
        }

        #endregion

        #region Document, Line, and Page Navigation

        /// <summary>
        /// Determines if <see cref="MoveToBeginningOfDocument"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveToBeginningOfDocument()
        {
            return true;
        }

        /// <summary>
        /// Moves the focus to the beginning of the document.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool MoveToBeginningOfDocument()
        {
            return CancelEditSessionOnPrimaryNodeChanged(() => FocusFirstChild());
        }

        /// <summary>
        /// Determines if <see cref="MoveToEndOfDocument"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveToEndOfDocument()
        {
            return true;
        }

        /// <summary>
        /// Moves the focus to the end of the document.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool MoveToEndOfDocument()
        {
            return CancelEditSessionOnPrimaryNodeChanged(() =>
            {
                // Follows the last child at each level down to the deepest last node. Its
                // ancestors are opened so it becomes laid out and can take focus.
                var childView = EnumerableEx.CreateRecursive<IXTreeNodeContainer>(this, t => t != null, t => t.Nodes.LastOrDefault()).LastOrDefault();
                if (childView is XTreeNode)
                {
                    foreach (var ancestor in (childView as XTreeNode).Ancestors().OfType<XTreeNode>())
                    {
                        ancestor.IsOpen = true;
                    }

                    return (childView as XTreeNode).FocusFirstChild();
                }

                return false;
            });
        }

        /// <summary>
        /// Determines if <see cref="MoveToBeginningOfLine"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveToBeginningOfLine()
        {
            return PrimaryNode != null && PrimaryNode.ColumnViews.Count > 0;
        }

        /// <summary>
        /// Moves the focus to the beginning of the line.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool MoveToBeginningOfLine()
        {
            return CanMoveToBeginningOfLine() && MoveToBeginningOrEndOfLine(FocusedDescendant, Direction.Left);
        }

        /// <summary>
        /// Determines if <see cref="MoveToEndOfLine"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveToEndOfLine()
        {
            return PrimaryNode != null && PrimaryNode.ColumnViews.Count > 0;
        }

        /// <summary>
        /// Moves the focus to the end of the line.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool MoveToEndOfLine()
        {
            return CanMoveToEndOfLine() && MoveToBeginningOrEndOfLine(FocusedDescendant, Direction.Right);
        }

        /// <summary>
        /// Outside edit mode this jumps to the first or last column of the row. In edit mode it
        /// does so only once the caret is already at the row's start or end; the caret then lands
        /// on the same edge in the new column.
        /// </summary>
        private bool MoveToBeginningOrEndOfLine(XView target, Direction direction)
        {
            if (target == null)
            {
                return false;
            }

            if (EditMode)
            {
                var caretNav = target as IXCaretNavigation;
                if (caretNav != null)
                {
                    if (((direction == Direction.Right && ((caretNav.CaretFlags & XCaretFlags.End) == XCaretFlags.End)) ||
                        (direction == Direction.Left && ((caretNav.CaretFlags & XCaretFlags.Beginning) == XCaretFlags.Beginning))) &&
                        ((direction == Direction.Left && target.ParentView.FocusFirstChild()) ||
                        (direction == Direction.Right && target.ParentView.FocusLastChild())))
                    {
                        var focusedCaretNav = FocusedDescendant as IXCaretNavigation;
                        if (focusedCaretNav != null)
                        {
                            focusedCaretNav.MoveCaretTo(direction == Direction.Right ? XCaretFlags.End : XCaretFlags.Beginning, caretNav.NavigationPoint);
                        }

                        return true;
                    }
                }
            }
            else
            {
                if (direction == Direction.Left)
                {
                    return target.ParentView.FocusFirstChild();
                }
                else if (direction == Direction.Right)
                {
                    return target.ParentView.FocusLastChild();
                }
            }

            return false;
        }

        /// <summary>
        /// Determines if <see cref="PageUp"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanPageUp()
        {
            return true;
        }

        /// <summary>
        /// Moves the focus up one page.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool PageUp()
        {
            return CancelEditSessionOnPrimaryNodeChanged(() => PageUpOrDown(FocusedDescendant, Direction.Backward));
        }

        /// <summary>
        /// Determines if <see cref="PageDown"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanPageDown()
        {
            return true;
        }

        /// <summary>
        /// Moves the focus down one page.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool PageDown()
        {
            return CancelEditSessionOnPrimaryNodeChanged(() => PageUpOrDown(FocusedDescendant, Direction.Forward));
        }

        /// <summary>
        /// Picks the node one viewport height above or below the navigation point, clamped to the
        /// tree's height, and focuses its first column. Example: with a visible height of 400 and a
        /// caret at y = 900, PageUp probes y = 500. A probe at -300 clamps to 0. Needs both views
        /// attached to a window.
        /// </summary>
        private bool PageUpOrDown(XView target, Direction direction)
        {
            if (target == null || target.Window == null || Window == null)
            {
                return false;
            }

            var pageJump = VisibleLocalBounds.Height * (direction == Direction.Forward ? 1 : -1);
            var caretTarget = target as IXCaretNavigation;
            var navigationPoint = caretTarget.IfNotNull(nav => new Point32?(nav.NavigationPoint)) ?? target.LocalBounds.CenterPoint;

            var startPoint = TranslateToLocal(target, navigationPoint) + new Point32(0, pageJump);
            startPoint.Y = Math.Min(Math.Max(startPoint.Y, 0), Height - 1);

            var firstNodeInPage = DescendantAtPoint(startPoint).AncestorsAndSelf().OfType<XTreeNode>().FirstOrDefault();
            if (firstNodeInPage != null && firstNodeInPage.FocusFirstChild())
            {
                var newCaretTarget = FocusedDescendant as IXCaretNavigation;
                if (newCaretTarget != null)
                {
                    // The point is translated from the old target so the caret keeps its screen
                    // position relative to where it started.
                    var newNavigationPoint = (newCaretTarget as XView).TranslateToLocal(target, navigationPoint);
                    newCaretTarget.MoveCaretTo(direction == Direction.Forward ? XCaretFlags.TopRow : XCaretFlags.BottomRow, newNavigationPoint);
                }
                
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Runs a movement command as a range extension from the anchor. The edit mode is recorded
        /// only when a new range starts, meaning the anchor is unset or sits on the primary node.
        /// If the command fails or the primary node does not move, the pin is released with reset
        /// so a fresh anchor is discarded. Afterwards edit mode survives only if the range has
        /// shrunk back to the anchor and edit mode was on when the range began.
        /// </summary>
        private bool ModifySelectionAnd(Func<bool> commandFunc)
        {
            if (SelectionStartNode == _PrimaryNode || SelectionStartNode == null)
            {
                EditModeWhenKeySelectionBegan = EditMode;
            }

            var originalPrimaryNode = PrimaryNode;
            var preserveSelectionStart = PreserveSelectionStart();

            if (!commandFunc() || originalPrimaryNode == PrimaryNode)
            {
                preserveSelectionStart(true);
                return false;
            }

            preserveSelectionStart(false);
            EditMode = SelectionStartNode == PrimaryNode && EditModeWhenKeySelectionBegan;
            return true;
        }

        #region Move Up and Down and Modify Selection

        /// <summary>
        /// Determines if <see cref="MoveUpAndModifySelection"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveUpAndModifySelection()
        {
            return CanMoveUp();
        }

        /// <summary>
        /// Moves the focus up one visual node.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool MoveUpAndModifySelection()
        {
            return CanMoveUp() && ModifySelectionAnd(() => MoveUpOrDown(FocusedDescendant, Direction.Backward, this.IfNotNull(em => !em.EditMode)));
        }

        /// <summary>
        /// Determines if <see cref="MoveDownAndModifySelection"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveDownAndModifySelection()
        {
            return CanMoveDown();
        }

        /// <summary>
        /// Moves the focus down one visual node.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool MoveDownAndModifySelection()
        {
            return CanMoveDown() && ModifySelectionAnd(() => MoveUpOrDown(FocusedDescendant, Direction.Forward, this.IfNotNull(em => !em.EditMode)));
        }

        /// <summary>
        /// Determines if <see cref="PageUpAndModifySelection"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanPageUpAndModifySelection()
        {
            return CanPageUp();
        }

        /// <summary>
        /// Moves the focus up one page.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool PageUpAndModifySelection()
        {
            return CanPageUp() && ModifySelectionAnd(() => PageUp());
        }

        /// <summary>
        /// Determines if <see cref="PageDownAndModifySelection"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanPageDownAndModifySelection()
        {
            return CanPageDown();
        }

        /// <summary>
        /// Moves the focus down one page.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool PageDownAndModifySelection()
        {
            return CanPageDown() && ModifySelectionAnd(() => PageDown());
        }

        /// <summary>
        /// Determines if <see cref="MoveToBeginningOfDocumentAndModifySelection"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveToBeginningOfDocumentAndModifySelection()
        {
            return CanMoveToBeginningOfDocument();
        }

        /// <summary>
        /// Moves the focus to the beginning of the document.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool MoveToBeginningOfDocumentAndModifySelection()
        {
            return CanMoveToBeginningOfDocument() && ModifySelectionAnd(() => MoveToBeginningOfDocument());
        }

        /// <summary>
        /// Determines if <see cref="MoveToEndOfDocumentAndModifySelection"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanMoveToEndOfDocumentAndModifySelection()
        {
            return CanMoveToEndOfDocument();
        }

        /// <summary>
        /// Moves the focus to the end of the document.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool MoveToEndOfDocumentAndModifySelection()
        {
            return CanMoveToEndOfDocument() && ModifySelectionAnd(() => MoveToEndOfDocument());
        }

        #endregion

        #region Tree Navigation

        /// <summary>
        /// Collapses the currently selected node(s).
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public bool CollapseSelection()
        {
            // When neither the selection nor its parent can collapse, this falls back to
            // collapsing the whole tree.
            return CollapseOrExpandSelection(false, true) || CollapseAll();
        }

        public bool CanExpandSelection()
        {
            return _SelectedNodes.Any(node => node.DisclosureTriangle.IsVisible && !node.DisclosureTriangle.IsOpen);
        }

        /// <summary>
        /// Expands the currently selected node(s).
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public bool ExpandSelection()
        {
            return CollapseOrExpandSelection(true, false);
        }

        /// <summary>
        /// Opens or closes every selected node whose triangle is visible and in the other state,
        /// with layout suspended so it is laid out once. If there is nothing to change and
        /// allowParentToCollapse is set, the primary node's parent branch is closed instead. In
        /// that case PrimaryNode must not be null.
        /// </summary>
        private bool CollapseOrExpandSelection(bool expand, bool allowParentToCollapse)
        {
            var nodesToCloseOrOpen = _SelectedNodes.Where(node => node.DisclosureTriangle.IsVisible && node.DisclosureTriangle.IsOpen != expand).ToArray();
            if (nodesToCloseOrOpen.Length > 0)
            {
                var resumeLayout = SuspendLayout();

                foreach (var node in nodesToCloseOrOpen)
                {
                    node.DisclosureTriangle.IsOpen = expand;
                }

                if (expand)
                {
                    // Scrolling waits until after layout, because the newly opened children have
                    // no bounds before it.
                    var scrollIntoView = _SelectedNodes.LastOrDefault();
                    if (scrollIntoView != null)
                    {
                        scrollIntoView.ScrollIntoViewAfterLayout();
                    }
                }

                resumeLayout();
                return true;
            }
            else
            {
                if (!expand && allowParentToCollapse)
                {
                    var nodeParent = PrimaryNode.FirstAncestorOfType<XTreeNode>();
                    if (nodeParent != null && nodeParent.DisclosureTriangle.IsVisible && nodeParent.DisclosureTriangle.IsOpen)
                    {
                        nodeParent.DisclosureTriangle.IsOpen = false;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Collapses all the nodes.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public bool CollapseAll()
        {
            // Closes every initialized node breadth-first; uninitialized children are never
            // created just to close them. The top-level row holding the primary node keeps its
            // on-screen offset after layout, where possible, so the view does not jump. If that
            // row was not visible it is scrolled into view instead.
            var resumeLayout = SuspendLayout();

            var clampView = PrimaryNode.IfNotNull(n =>
                n.AncestorsAndSelf().OfType<XTreeNode>().FirstOrDefault(n2 => n2.ParentView == this));
            int? clampViewY = (clampView != null && clampView.VisibleLocalBounds.HasArea) ?
                new int?(clampView.OffsetTop + OffsetTop) :
                default(int?);

            var queue = new Queue<IEnumerable<XTreeNode>>();
            queue.Enqueue(Nodes);

            var topLevelWasClosed = false;

            while (queue.Count > 0)
            {
                foreach (var child in queue.Dequeue())
                {
                    // Despite the name, this becomes true when any visited node was open, not only
                    // a top-level one. Layout restoration runs only then.
                    topLevelWasClosed |= child.IsOpen;
                    child.IsOpen = false;

                    if (child.AreChildNodesInitialized && child.Nodes.Count > 0)
                    {
                        queue.Enqueue(child.Nodes);
                    }
                }
            }

            if (topLevelWasClosed)
            {
                PerformOnLayoutFinished(() =>
                {
                    var parent = ParentView as XScrollView;
                    if (clampView != null && parent != null)
                    {
                        if (clampViewY == null)
                        {
                            clampView.ScrollIntoView();
                        }
                        else
                        {
                            // Scrolls so the row keeps its earlier offset, without going past the
                            // largest scroll value the scroll bar allows.
                            parent.ScrollTo(new Point32(0, Math.Min(clampView.OffsetTop - clampViewY.Value, parent.VScroll.Maximum - parent.VScroll.LargeChange)), XEventOrigin.Programmatic);
                        }
                    }
                });
            }

            resumeLayout();

            return true;
        }

        /// <summary>
        /// Determines if <see cref="SelectAll()"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanSelectAll()
        {
            return true;
        }

        /// <summary>
        /// Selects all the siblings and visible.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool SelectAll()
        {
            // When the selection spans a whole sibling list, the parent node of that list is
            // selected instead, widening the selection one level per call. Otherwise all siblings
            // in the containing tree are selected. Returns false with an empty selection.
            if (CanSelectAll())
            {
                var firstSelected = SelectedNodes.FirstOrDefault();
                var lastSelected = SelectedNodes.LastOrDefault();
                if (firstSelected != null && firstSelected.ParentView != null &&
                    lastSelected != null && lastSelected.ParentView != null)
                {
                    var containingTree = firstSelected.FirstAncestorOfType<XAbstractTreeView>();
                    if (!(firstSelected.PreviousView is XTreeNode) &&
                        !(lastSelected.NextView is XTreeNode))
                    {
                        var parentNode = containingTree.IfNotNull(t => t.FirstAncestorOfType<XTreeNode>());
                        return parentNode != null &&
                            SelectNodes(parentNode, parentNode);
                    }
                    else if (containingTree != null)
                    {
                        return SelectNodes(containingTree.Nodes.FirstOrDefault(), containingTree.Nodes.LastOrDefault());
                    }
                }
            }

            return false;
        }

        #endregion

        #region XPlorer Commands

        /// <summary>
        /// Determines if <see cref="Copy"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanCopy()
        {
            return !EditMode && SelectedDataItems.Any();
        }

        /// <summary>
        /// Copies the selected content to the clipboard.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool Copy()
        {
            if (CanCopy())
            {
                var dataStore = XPlatform.Current.CreateDataStore();
                if (CopyDataItems(SelectedDataItems.ToArray(), dataStore))
                {
                    XPlatform.Current.ClipboardText = dataStore.Text;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines if <see cref="DeleteForward"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanDeleteForward()
        {
            return !EditMode && ContentEditable && SelectedDataItems.Any();
        }

        /// <summary>
        /// Deletes the content of current selection.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool DeleteForward()
        {
            return CanDeleteForward() && DeleteDataItems(SelectedDataItems.ToArray());
        }

        /// <summary>
        /// Determines if <see cref="DeleteLine"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanDeleteLine()
        {
            return SelectedDataItems.Any() && ContentEditable;
        }

        /// <summary>
        /// Deletes the entire line
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool DeleteLine()
        {
            return CanDeleteLine() && DeleteDataItems(SelectedDataItems.ToArray());
        }

        /// <summary>
        /// Determines if <see cref="Paste"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanPaste()
        {
            return !EditMode && ContentEditable && SelectedDataItems.Any();
        }

        /// <summary>
        /// Performs a paste operation adjacent to the last node.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool Paste()
        {
            if (CanPaste() && SelectedDataItems.Any())
            {
                var dataStore = XPlatform.Current.CreateDataStore();
                dataStore.Text = XPlatform.Current.ClipboardText;
                return PasteDataItems(dataStore, this.SelectedDataItems.LastOrDefault(), true);
            }

            return false;
        }

        /// <summary>
        /// Determines if <see cref="Cut"/> can be executed.
        /// </summary>
        /// <returns>True if the command can be executed, otherwise false.</returns>
        public virtual bool CanCut()
        {
            // Cut needs both copy and delete to be allowed. Delete runs only after Copy succeeds,
            // so a failed copy never loses data.
            return !EditMode && ContentEditable && CanCopy() && CanDeleteForward();
        }

        /// <summary>
        /// Cuts the selected content to the clipboard.
        /// </summary>
        /// <returns>True if the command was executed, otherwise false.</returns>
        [Command]
        public virtual bool Cut()
        {
            return CanCut() && (Copy() && DeleteForward());
        }

        #endregion

        public IEnumerable<object> SelectedDataItems
        {
            // A snapshot array, so callers that delete or paste items are not enumerating a live
            // selection.
            get { return _SelectedNodes.Select(s => s.DataItem).ToArray(); }
        }

        /// <summary>
        /// These are the data hooks: the base handles no formats and returns false. Copy, paste,
        /// delete, drag and drop all do nothing until a subclass overrides them.
        /// </summary>
        protected virtual bool CopyDataItems(object[] dataItems, IXDataStore dataStore)
        {
            return false;
        }

        protected virtual bool PasteDataItems(IXDataStore dataStore, object adjacentDataItem, bool after)
        {
            return false;
        }

        protected virtual bool DeleteDataItems(object[] dataItems)
        {
            return false;
        }

        protected virtual bool PerformDragDropEffect(IXDataStore dataStore, object adjacentDataItem, bool after, XVisual sourceVisual, XDragEffects effect)
        {
            return false;
        }

        public override int VScrollLineChange
        {
            // Uses the first node's row height as the scroll step, falling back to the base value
            // when the tree is empty.
            get { return Nodes.FirstOrDefault().IfNotNull(n => n.DisplayChild.Height, base.VScrollLineChange); }
        }

        #region Primary Node

        public XTreeNode PrimaryNode
        {
            get { return _PrimaryNode; }
        }

        XTreeNode _PrimaryNode;

        /// <summary>
        /// Occurs when <see cref="PrimaryNode"/> changes.
        /// </summary>
        public event EventHandler PrimaryNodeChanged;

        protected virtual void OnPrimaryNodeChanged(EventArgs e)
        {
            var eh = PrimaryNodeChanged;
            if (eh != null) eh(this, e);
        }

        /// <summary>
        /// Creates a new channel for the <see cref="PrimaryNode"/>.
        /// </summary>
        public IChannel<XTreeNode> PrimaryNodeChannel()
        {
            return Channel.Create(() => PrimaryNode, e => PrimaryNodeChanged += e, e => PrimaryNodeChanged -= e);
        }

        #endregion

        private IChannel<XTreeNode> FocusedNodeChannel()
        {
            return WindowChannel().Where(w => ContainsFocusChannel()).SelectMany(w => w.FocusedViewChannel()).Select(s => FocusedDescendant.IfNotNull(d => d.FirstAncestorOfType<XTreeNode>()));
        }

        /// <summary>
        /// Sets the primary node.
        /// </summary>
        public void SetPrimaryNode(XTreeNode primaryNode)
        {
            // A null node, or a node from another tree, clears the selection first; a null node
            // then stops there. A foreign node still goes on to be expanded and focused.
            if (primaryNode == null || primaryNode.FirstAncestorOfType<XTreeView>() != this)
            {
                ClearSelection();

                if (primaryNode == null)
                {
                    return;
                }
            }

            primaryNode.ExpandAllAncestors();

            // While the tree has focus, focusing the node is enough: the focus subscription then
            // updates PrimaryNode.
            if (ContainsFocus)
            {
                primaryNode.FocusFirst();
            }
            else
            {
                SetPrimaryNodePrivate(primaryNode);
            }
        }

        /// <summary>
        /// Raises PrimaryNodeChanged before the node flags are updated, so handlers see the new
        /// PrimaryNode while both nodes still hold their old IsPrimary state. The selection is
        /// rebuilt even when the node did not change. While the anchor is pinned and lies in this
        /// tree it becomes a range; otherwise the anchor is dropped and only the primary node stays
        /// selected.
        /// </summary>
        private void SetPrimaryNodePrivate(XTreeNode primaryNode)
        {
            if (_PrimaryNode != primaryNode)
            {
                var old = _PrimaryNode;
                _PrimaryNode = primaryNode;
                OnPrimaryNodeChanged(EventArgs.Empty);

                if (_PrimaryNode != null)
                {
                    _PrimaryNode.SetIsPrimary(true);
                }

                if (old != null)
                {
                    old.SetIsPrimary(false);
                }
            }

            if (_PrimaryNode != null && SelectionStartPreserves > 0 &&
                SelectionStartNode.FirstAncestorOfType<XTreeView>() == this)
            {
                SelectNodes(SelectionStartNode, _PrimaryNode);
            }
            else
            {
                SelectionStartNode = null;
                ResetSelectedNodes();
            }
        }

        XTreeNode SelectionStartNode;
        int SelectionStartPreserves;

        /// <summary>
        /// Pins the selection anchor while a command moves the primary node, so
        /// SetPrimaryNodePrivate extends a range instead of collapsing it. The returned action
        /// releases the pin and only acts on its first call. With true it clears the anchor again,
        /// but only if this call was the one that set it.
        /// </summary>
        internal Action<bool> PreserveSelectionStart()
        {
            var resetToNull = SelectionStartNode == null;
            var once = true;

            if (resetToNull)
            {
                SelectionStartNode = PrimaryNode;
            }

            // A counter rather than a flag, because the selection commands nest.
            // PageUpAndModifySelection calls PageUp, and each level may hold its own pin.
            SelectionStartPreserves++;

            return reset =>
            {
                if (once)
                {
                    once = false;

                    SelectionStartPreserves--;
                    if (reset && resetToNull)
                    {
                        SelectionStartNode = null;
                    }
                }
            };
        }

        #region Selection

        /// <summary>
        /// Private storage area for <see cref="SelectedNodes"/>.
        /// </summary>
        readonly SelectableCollection<XTreeNode> _SelectedNodes = new SelectableCollection<XTreeNode>();
        public ISelectableBuffer<XTreeNode> SelectedNodes
        {
            get { return _SelectedNodes; }
        }

        public void ResetSelectedNodes()
        {
            if (_PrimaryNode == null)
            {
                _SelectedNodes.Clear();
                return;
            }

            // Synchronize reduces the selection to the primary node alone and keeps the existing
            // entry if it is already there.
            _SelectedNodes.ApplyRevisions(proxy => proxy.Synchronize(new[] { _PrimaryNode }, n => n, n => n));
        }

        [EventHandler("ReviewMouseMove")]
        async void OnReviewMouseMove(object sender, XMouseEventArgs e)
        {
            // A left-button drag with no modifier extends the range from the primary node to the
            // node under the pointer. Alt or Alt+Shift starts a drag and drop of the selection
            // instead, unless a drag is already in progress.
            if (XWindow.PressedMouseButtons != XMouseButtons.None)
            {
                if (XWindow.PressedMouseButtons == XMouseButtons.Left && IsDragSelectableAtPoint(e.LocalLocation, e.Target))
                {
                    if (e.KeyModifiers == KeyModifiers.None)
                    {
                        // Only visuals inside a node of this tree count, so nested tree views do
                        // not capture the hit test.
                        Func<XVisual, bool> predicate = visual =>
                        {
                            for (var test = visual; test != null && !(test is XTreeView); test = test.ParentVisual)
                            {
                                if (test is XTreeNode)
                                {
                                    return true;
                                }
                            }

                            return false;
                        };

                        var newTargetNode = DescendantAtPoint(TranslateToLocal(e.Target, e.LocalLocation), false, predicate).IfNotNull(t => t.AncestorsAndSelf().FirstOrDefault(v => v is XTreeNode) as XTreeNode);

                        if (newTargetNode != null && PrimaryNode != null && PrimaryNode.FirstAncestorOfType<XTreeView>() == this && SelectNodes(PrimaryNode, newTargetNode))
                        {
                            newTargetNode.ScrollIntoView();
                            RepaintNow();
                        }
                    }
                    else if (XWindow.DragSourceVisual == null &&
                        (e.KeyModifiers == DragKeyModifier || e.KeyModifiers == (DragKeyModifier | KeyModifiers.Shift)))
                    {
                        var dataItems = this.SelectedDataItems.ToArray();
                        await DoDragDrop(dataItems, XDragEffects.Move | XDragEffects.Copy);
                    }
                }
            }
        }

        public async Task<XDragEffects> DoDragDrop(object[] dataItems, XDragEffects allowedEffects)
        {
            Require.NotNull(dataItems, "dataItems");

            var dataStore = XPlatform.Current.CreateDataStore();
            if (CopyDataItems(dataItems, dataStore))
            {
                // The source items are stored under this type's name so a drop handler can
                // recognize items that came from a tree of the same type.
                dataStore.SetCustomFormat(GetType().FullName, dataItems);
                return await base.DoDragDrop(dataStore, allowedEffects);
            }

            return XDragEffects.None;
        }

        /// <summary>
        /// Returns the key modifier for a drag/drop operation.
        /// </summary>
        static KeyModifiers DragKeyModifier
        {
            get { return KeyModifiers.Alt; }
        }

        [EventHandler("ReviewMouseDown")]
        void OnReviewMouseDown(object sender, XMouseEventArgs e)
        {
            // A plain left click focuses the clicked row and drops any range. The focus
            // subscription sets the primary node.
            if (e.Button == XMouseButtons.Left && IsDragSelectableAtPoint(e.LocalLocation, e.Target) && e.KeyModifiers == KeyModifiers.None)
            {
                var target = AncestorTreeNode(e.Target);
                if (target != null)
                {
                    target.Focus();
                }

                ResetSelectedNodes();
            }
        }

        [EventHandler("PreviewMouseDown")]
        void OnPreviewMouseDown(object sender, XMouseEventArgs e)
        {
            var rightClick = e.IsRightClick();
            var commandClick = (e.KeyModifiers & KeyModifiers.Command) == KeyModifiers.Command;
            if (rightClick || commandClick)
            {
                var target = AncestorTreeNode(e.Target);
                if (target != null)
                {
                    // A right or Command click inside the current range is marked handled, so the
                    // range is not replaced. This applies only when the clicked node is not the
                    // anchor and the point is not a disclosure triangle.
                    if (SelectionBounds.Contains(TranslateToLocal(e.Target, e.LocalLocation)) && 
                        SelectionStartNode != target && IsDragSelectableAtPoint(e.LocalLocation, e.Target))
                    {
                        // Preserve the existing selection so that right-click context menus will apply to the existing selection.
                        e.Handled = true;
                    }
                }
            }
        }

        public virtual bool IsDragSelectableAtPoint(Point32 localPoint, XVisual visual)
        {
            return !(visual is XDisclosureTriangle);
        }

        #endregion

        #region Insertion Bar

        XInsertionBar _InsertionBar;

        public XInsertionBar InsertionBar
        {
            get { return _InsertionBar ?? (_InsertionBar = new XInsertionBar()); }
        }

        /// <summary>
        /// Maps a visual to its tree node. A hit on a tree view's header resolves to that tree's
        /// first node, provided the tree has nodes, so drops on the header target the top row. Null
        /// yields null.
        /// </summary>
        protected static XTreeNode AncestorTreeNode(XVisual visual)
        {
            if (visual == null)
            {
                return null;
            }

            XVisual unexpanded = null;
            foreach (var ancestor in visual.AncestorsAndSelf())
            {
                var treeView = ancestor as XAbstractTreeView;
                if (treeView != null && treeView.HeaderView == unexpanded && treeView.Nodes.Count > 0)
                {
                    return treeView.Nodes[0];
                }
                else if (ancestor is XTreeNode)
                {
                    return ancestor as XTreeNode;
                }

                unexpanded = ancestor;
            }

            return null;
        }

        /// <summary>
        /// Moves the shared insertion bar into this view's parent visual, or removes it when node
        /// is null, and attaches it to the top or bottom edge of the node.
        /// </summary>
        public void IndicateInsertionPosition(XTreeNode node, bool above)
        {
            var visuals = node == null ? null : ParentView;
            if (InsertionBar.ParentVisual != visuals)
            {
                if (InsertionBar.ParentVisual != null)
                {
                    InsertionBar.RequestRepaint();
                    InsertionBar.ParentVisual.Visuals.Remove(InsertionBar);
                }

                if (visuals != null)
                {
                    visuals.Visuals.Add(InsertionBar);
                }
            }

            InsertionBar.AttachedToView = node;
            if (node != null)
            {
                InsertionBar.InsertEdge = above ? RectEdges.Top : RectEdges.Bottom;
            }
        }

        [EventHandler("ReviewDragOverFeedback")]
        void OnReviewDragOverFeedback(object sender, XDragOverEventArgs e)
        {
            if (e.Effect != XDragEffects.None)
            {
                var turnOffFeedback = false;
                var treeNode = AncestorTreeNode(e.Target);
                if (e.Effect == XDragEffects.Move)
                {
                    // A move onto the dragged selection itself is a no-op, so no marker is shown
                    // there.
                    turnOffFeedback = IsDragSource && SelectionBounds.Contains(TranslateToLocal(e.Target, e.LocalLocation));

                    if ((!e.Target.IsAncestorOf(treeNode)) && _SelectedNodes.Contains(treeNode))
                    {
                        turnOffFeedback = true;
                    }
                }

                if (treeNode != null && !turnOffFeedback)
                {
                    var translateLocation = treeNode.TranslateToLocal(e.Target, e.LocalLocation);
                    // The upper half of the row places the insertion above it; the lower half
                    // places it below.
                    IndicateInsertionPosition(treeNode, translateLocation.Y < treeNode.Height / 2);
                }
                else
                {
                    InsertionBar.AttachedToView = null;
                }
            }
            else
            {
                InsertionBar.AttachedToView = null;
            }
        }

        [EventHandler("ReviewDragOverDropped")]
        void OnReviewDragOverDropped(object sender, XDragOverEventArgs e)
        {
            var treeNode = InsertionBar.AttachedToView as XTreeNode;
            if (treeNode != null)
            {
                // The drop goes to the node the marker is attached to, not the point under the
                // cursor, so what is dropped matches the feedback shown. The marker is cleared
                // afterwards in every case.
                PerformDragDropEffect(e.Data, treeNode.DataItem, InsertionBar.InsertEdge == RectEdges.Bottom, e.SourceVisual, e.Effect);
            }

            InsertionBar.AttachedToView = null;
        }

        protected override void OnDragSourceComplete(XDragSourceCompleteEventArgs e)
        {
            base.OnDragSourceComplete(e);

            // Turn off any insertion graphics.
            InsertionBar.AttachedToView = null;
        }

        #endregion

        /// <summary>
        /// Selects the sibling run between first and last. They are first mapped to their ancestors
        /// under one common tree parent, so selecting across levels selects the enclosing siblings.
        /// Throws if either node belongs to another tree view. Returns true only when the selection
        /// actually changed.
        /// </summary>
        public bool SelectNodes(XTreeNode first, XTreeNode last)
        {
            Require.NotNull(first, "first");
            Require.NotNull(last, "last");

            if (first.FirstAncestorOfType<XTreeView>() != this)
            {
                throw new ArgumentException("first");
            }

            if (last.FirstAncestorOfType<XTreeView>() != this)
            {
                throw new ArgumentException("last");
            }

            XView nodeALast, nodeBLast;

            var parent = FindCommonAncestorAndChildren(first, last, out nodeALast, out nodeBLast) as XAbstractTreeView;
            if (parent == null || nodeALast == null || nodeBLast == null)
            {
                return false;
            }

            var newSelection = new List<XTreeNode>();
            // Counts how many of the two boundary nodes have been passed. The order of first and
            // last does not matter: selection starts at whichever comes first and stops once both
            // are seen. If both map to the same node, the counter reaches 2 on that node and
            // exactly one node is selected.
            var stopFindingBoundaries = 0;
            var startSelecting = -1;
            for (var i = 0; i < parent.Nodes.Count; i++)
            {
                var node = parent.Nodes[i];
                if (node == nodeALast)
                {
                    stopFindingBoundaries++;
                }

                if (node == nodeBLast)
                {
                    stopFindingBoundaries++;
                }

                if (stopFindingBoundaries > 0 && startSelecting == -1)
                {
                    startSelecting = i;
                }

                if (startSelecting >= 0)
                {
                    newSelection.Add(node);
                }

                if (stopFindingBoundaries == 2)
                {
                    break;
                }
            }

            // Skipping an unchanged selection keeps ApplyRevisions from raising change
            // notifications for nothing. The false result lets callers such as the mouse-move
            // handler avoid scrolling and repainting.
            if (!_SelectedNodes.SequenceEqual(newSelection))
            {
                _SelectedNodes.ApplyRevisions(proxy => proxy.Synchronize(newSelection, n => n, n => n));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the closest common parent of a and b and, through childA/childB, the children of
        /// that parent on each side. When one view contains the other, both outputs are the
        /// shallower view and its parent is returned. Returns null with both outputs null if either
        /// input is null or a parentless view meets a different view.
        /// </summary>
        static XView FindCommonAncestorAndChildren(XView a, XView b, out XView childA, out XView childB)
        {
            childA = childB = null;

            if (a == null || b == null)
            {
                return null;
            }

            if (a != b && b.ParentView != a)
            {
                if (a.ParentView == b)
                {
                    childA = childB = b;
                    return b.ParentView;
                }
                else if (a.ParentView != null && b.ParentView != null)
                {
                    // Both chains are reversed so index 0 is the root, and the first index where
                    // they differ marks the branch point. Example: chains [T, A, B] and [T, A, C]
                    // differ at index 2, giving childA = B, childB = C and returning A.
                    var ancestorsA = a.AncestorsAndSelf().OfType<XView>().Reverse().ToList();
                    var ancestorsB = b.AncestorsAndSelf().OfType<XView>().Reverse().ToList();

                    var count = Math.Min(ancestorsA.Count, ancestorsB.Count);
                    for (var i = 0; i < count; i++)
                    {
                        if (ancestorsA[i] != ancestorsB[i])
                        {
                            childA = ancestorsA[i];
                            childB = ancestorsB[i];
                            return childA.ParentView;
                        }
                    }

                    // No difference was found within the shorter chain, so the shorter view is an
                    // ancestor of the other one and stands for both sides.
                    if (ancestorsA.Count < ancestorsB.Count)
                    {
                        childA = childB = ancestorsA[ancestorsA.Count - 1];
                        return childA.ParentView;
                    }
                    else if (ancestorsB.Count < ancestorsA.Count)
                    {
                        childA = childB = ancestorsB[ancestorsB.Count - 1];
                        return childA.ParentView;
                    }
                }
                else
                {
                    return null;
                }
            }

            childA = childB = a;
            return a.ParentView;
        }

        public void ClearSelection()
        {
            SetPrimaryNodePrivate(null);
        }

        #region Selection Bounds

        public Rect32 SelectionBounds
        {
            get { return SelectionBoundsChannel().GetValueOrDefault(); }
        }

        /// <summary>
        /// Built lazily once. The bounds are the union of the first and last selected rows in tree
        /// coordinates, each narrowed horizontally to its selected columns. Without a selection the
        /// value is cleared.
        /// </summary>
        public IChannel<Rect32> SelectionBoundsChannel()
        {
            if (_SelectionBoundsChannel == null)
            {
                _SelectionBoundsChannel = new ValueChannel<Rect32>();

                Func<Rect32, Rect32, Rect32> zipRect = (nodeBounds, displayChildBounds) => nodeBounds.DeflateCopy(displayChildBounds.X, 0, nodeBounds.Width - displayChildBounds.Right, 0);
                Func<IChannel<XTreeNode>, IChannel<Rect32>> toZips = nodeChannel => nodeChannel.SelectMany(n => TranslateToLocalChannel(n).Zip(n.ColumnSelectionBoundsChannel(), zipRect));

                var nodeSelector = SelectedNodes.GetSelector();
                var firstBoundsChannel = toZips(nodeSelector.First());
                var lastBoundsChannel = toZips(nodeSelector.Last());

                firstBoundsChannel
                    .Zip(lastBoundsChannel, (a, b) => a.UnionCopy(b))
                    .SubscribeLatest(opt => _SelectionBoundsChannel.SetValue(opt.GetValueOrDefault(), opt.HasValue));
            }

            return _SelectionBoundsChannel;
        }

        ValueChannel<Rect32> _SelectionBoundsChannel;

        #endregion
    }
}
