/*
 * Incremental two-phase layout engine over a tree of ILayoutCell objects. Callers report changes
 * through OnPositionUpdated, OnChildInserted, OnChildRemoved and ClearLayoutData. These add cells
 * to a pending set and, unless layout is suspended or already running, start PerformLayout.
 * PerformLayout groups pending cells by depth, negotiates sizes bottom-up and then bounds
 * top-down, and repeats both walks for cells flagged for a second pass. It then raises
 * BoundsChanged with final bounds. Per-cell results live in LayoutCellData entries in
 * LayoutDataMap; each has a first pass and an optional second pass, and the second pass's status
 * decides which values the ILayoutPosition inputs see.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Responsive.Layout
{
    /// <summary>
    /// During sizing a cell depends on its next sibling and its first child. During bounds it
    /// depends on its previous sibling, or on its parent if it is a first child. The traversals
    /// follow exactly these links, so a change spreads only to neighbours whose recorded state
    /// actually differs.
    /// </summary>
    public class LayoutManager
    {
        /// <summary>
        /// Synthetic parent of the root cell, so the root can be grouped into level 0 like any
        /// other requested cell; it has no data entry and is never laid out itself.
        /// </summary>
        private readonly ILayoutCell RootParentCell;

        private readonly ILayoutCell _RootCell;

        /// <summary>
        /// Nesting counter for Suspend and Resume; layout runs only while it is zero.
        /// </summary>
        private int SuspendLevel;

        /// <summary>
        /// Cells whose layout must be recomputed. It is replaced by a fresh set at the start of
        /// each layout, so requests raised while layout runs stay pending for a later run rather
        /// than joining the current one.
        /// </summary>
        private HashSet<ILayoutCell> PendingRequests = new HashSet<ILayoutCell>();
        /// <summary>
        /// Per-cell negotiation results. Cells without an entry are still asked for size and bounds
        /// by the traversals, but their answers are discarded.
        /// </summary>
        private Dictionary<ILayoutCell, LayoutCellData> LayoutDataMap = new Dictionary<ILayoutCell, LayoutCellData>();

        /// <summary>
        /// Queues the root and its whole subtree with empty data, so the first layout that runs
        /// covers every cell. No layout runs here; it starts with the first notification, or the
        /// Resume that brings suspension back to zero, that reaches UpdateLayoutIfAppropriate.
        /// </summary>
        public LayoutManager(ILayoutCell rootCell)
        {
            Require.NotNull(rootCell, "rootCell");

            _RootCell = rootCell;
            // !Remember! The root cell is not actually an element, as this layout manager can be used for more than just WPF. It's not the root
            //            element necessarily, it's simply the layout manager's root cell which we won't be laying out or bounding.

            PendingRequests.Add(RootCell);
            PendingRequests.AddRange(Descendants(RootCell));

            foreach (ILayoutCell cell in PendingRequests)
            {
                LayoutDataMap.Add(cell, new LayoutCellData());
            }

            // Only the first-child link is set. The root's real parent, if it has one, is never
            // used when grouping the root, because PerformLayout always maps the root to this
            // cell.
            RootParentCell = new AnonymousLayoutCell(null, null, rootCell, null, null);
        }

        public ILayoutCell RootCell
        {
            get
            {
                return _RootCell;
            }
        }

        /// <summary>
        /// Makes the manager inert. The huge suspend count keeps IsSuspended true through any
        /// realistic number of Resume calls. Dropping the handlers means deferred
        /// PerformOnLayoutFinished actions never run, and both collections are emptied.
        /// </summary>
        public void Dispose()
        {
            //
            // ensure we can't ever do anyting after dispose (to the extent possible), and remove
            // event listeners as this can be a performance problem
            //

            SuspendLevel = 100000;

            IsSuspendedChanged = null;
            BoundsChanged = null;
            LayoutFinished = null;

            PendingRequests.Clear();
            LayoutDataMap.Clear();
        }

        /// <summary>
        /// Only the step from zero to one raises IsSuspendedChanged; nested calls just deepen the
        /// count.
        /// </summary>
        public void Suspend()
        {
            if (++SuspendLevel == 1)
            {
                OnIsSuspendedChanged(EventArgs.Empty);
            }
        }

        public void Resume()
        {
            // Extra calls at zero are ignored rather than driving the count negative. On the final
            // resume, pending work is laid out before IsSuspendedChanged fires, so handlers see
            // IsSuspended false with the layout already applied.
            if (SuspendLevel > 0 && --SuspendLevel == 0)
            {
                UpdateLayoutIfAppropriate();
                OnIsSuspendedChanged(EventArgs.Empty);
            }
        }

        public bool IsSuspended
        {
            get
            {
                return SuspendLevel > 0;
            }
        }

        public event EventHandler IsSuspendedChanged;
        protected virtual void OnIsSuspendedChanged(EventArgs e)
        {
            if (IsSuspendedChanged != null)
                IsSuspendedChanged(this, e);
        }

        /// <summary>
        /// Queues a single cell whose position settings changed. Its neighbours and ancestors are
        /// queued by the traversals only if its new size or bounds differs from what they recorded.
        /// </summary>
        public void OnPositionUpdated(ILayoutCell cell)
        {
            Require.NotNull(cell, "cell");

            PendingRequests.Add(cell);
            UpdateLayoutIfAppropriate();
        }

        /// <summary>
        /// Reads PreviousCell and NextCell of inserted, so inserted must already be linked into the
        /// tree when this is called.
        /// </summary>
        public void OnChildInserted(ILayoutCell parent, int index, ILayoutCell inserted)
        {
            Require.NotNull(parent, "parent");
            Require.NotNull(inserted, "inserted");

            LayoutCellData insertedData;
            // If parent and inserted are both already pending and inserted has data, the subtree
            // counts as already queued and its data is kept. Otherwise the whole subtree gets
            // fresh data below.
            if (PendingRequests.Contains(parent) && PendingRequests.Contains(inserted) && LayoutDataMap.TryGetValue(inserted, out insertedData))
            {
                //
                // nothing to do; don't clear any state as we're already in the pile-o-requests
                //
            }
            else
            {
                // Fresh data replaces any earlier entry, including one flagged by OnChildRemoved,
                // so a reinserted cell and each of its descendants start negotiation from scratch.
                insertedData = new LayoutCellData();

                //
                // ensure the inserted item is in the request queue, and also its descendant pile; everything under
                // it must be relaid out again
                //
                PendingRequests.Add(inserted);
                LayoutDataMap[inserted] = insertedData;

                foreach (ILayoutCell descendant in Descendants(inserted))
                {
                    PendingRequests.Add(descendant);
                    LayoutDataMap[descendant] = new LayoutCellData();
                }
            }


            //
            // reset any possible state
            //
            insertedData.RemovedFromLayout = false;

            //
            // insert dependency tracking; the inserted cell takes the first pass states of its neighbours
            //
            ILayoutCell nextCell = inserted.NextCell;
            // Only the first pass is seeded. If the inserted cell later reports a different size
            // state, TraverseBottomUp pushes it to the previous sibling and the parent; those
            // neighbours are not queued here.
            if (nextCell != null)
            {
                OnData(nextCell, (followingData) =>
                {
                    insertedData.Pass1.SizeFollowingSiblingState = followingData.Pass1.SizeRequest.State;
                }
                );
            }

            ILayoutCell previousCell = inserted.PreviousCell;
            if (previousCell != null)
            {
                OnData(previousCell, (preceedingData) =>
                {
                    insertedData.Pass1.BoundsInputState = preceedingData.Pass1.BoundsRequest.FollowingSiblingState;
                }
                );
            }
            else
            {
                // A first child reads its bounds input from the parent's FirstChildState instead
                // of a sibling's.
                OnData(parent, (parentData) =>
                {
                    insertedData.Pass1.BoundsInputState = parentData.Pass1.BoundsRequest.FirstChildState;
                }
                );
            }

            UpdateLayoutIfAppropriate();
        }

        /// <summary>
        /// Resets and queues the cell and those descendants that already have entries, but doesn't
        /// start layout; the work waits for the next call that reaches UpdateLayoutIfAppropriate.
        /// Descendants without an entry are skipped, so no new map entries appear, while clear
        /// itself is queued either way.
        /// </summary>
        public void ClearLayoutData(ILayoutCell clear)
        {
            Require.NotNull(clear, "clear");

            PendingRequests.Add(clear);

            if (LayoutDataMap.ContainsKey(clear))
            {
                PendingRequests.Add(clear);
                LayoutDataMap[clear] = new LayoutCellData();
            }

            foreach (ILayoutCell cell in Descendants(clear))
            {
                if (LayoutDataMap.ContainsKey(cell))
                {
                    PendingRequests.Add(cell);
                    LayoutDataMap[cell] = new LayoutCellData();
                }
            }
        }

        /// <summary>
        /// The code reads the parent's current children at index, so removed must already be
        /// detached; index then addresses the cell that took its place. A null removed is tolerated
        /// by OnData.
        /// </summary>
        public void OnChildRemoved(ILayoutCell parent, int index, ILayoutCell removed)
        {
            Require.NotNull(parent, "parent");

            // The entry is flagged rather than dropped. OnChildInserted clears the flag, and later
            // removals of this cell's children see it through the parent check below.
            OnData(removed, (_data) =>
            {
                _data.RemovedFromLayout = true;
            }
            );

            bool parentAlreadyRemoved = false;

            OnData(parent, (_data) =>
            {
                parentAlreadyRemoved = _data.RemovedFromLayout;
            }
            );

            // Children removed from a parent that was itself removed earlier skip relinking and
            // don't trigger layout.
            if (parentAlreadyRemoved)
                return;

            //
            // retrieve previous and next items so we can update their required sizes and bounds inputs
            //

            ILayoutCell previousCell = parent.ChildCells().ElementAtOrDefault(index - 1);
            // Example: removing X at index 2 from A, B, X, C leaves A, B, C. Index - 1 = 1 gives B
            // and index 2 gives C. Removing at index 0 calls ElementAtOrDefault(-1), which returns
            // null, so the parent branch below is taken.
            var followingCell = parent.ChildCells().ElementAtOrDefault(index);

            // With a previous sibling, the gap is bridged. The previous sibling's sizing now
            // follows the new next cell's size state, and that cell's bounds input comes from the
            // previous sibling. With no next cell, the previous sibling's following state is reset
            // to the default.
            if (previousCell != null)
            {
                PendingRequests.Add(previousCell);

                if (followingCell == null)
                {
                    OnData(previousCell, (_data) =>
                    {
                        _data.Pass1.SizeFollowingSiblingState = default(LayoutState);
                    }
                    );
                }
                else
                {
                    PendingRequests.Add(followingCell);
                
                    OnData(previousCell, (_data) =>
                    {
                        OnData(followingCell, (followingCellData) =>
                        {
                            _data.Pass1.SizeFollowingSiblingState = followingCellData.Pass1.SizeRequest.State;
                            followingCellData.Pass1.BoundsInputState = _data.Pass1.BoundsRequest.FollowingSiblingState;
                        }
                        );
                    }
                    );
                }
            }
            else
            {
                // Without a previous sibling, the removed cell was the first child. The parent is
                // queued, and its child size state and the new first child's bounds input are
                // relinked instead.
                PendingRequests.Add(parent);

                if (followingCell == null)
                {
                    OnData(parent, (_data) =>
                    {
                        _data.Pass1.SizeChildState = default(LayoutState);
                    }
                    );
                }
                else
                {
                    PendingRequests.Add(followingCell);
                
                    OnData(parent, (_data) =>
                    {
                        OnData(followingCell, (followingCellData) =>
                        {
                            _data.Pass1.SizeChildState = followingCellData.Pass1.SizeRequest.State;
                            followingCellData.Pass1.BoundsInputState = _data.Pass1.BoundsRequest.FirstChildState;
                        }
                        );
                    }
                    );
                }
            }

            UpdateLayoutIfAppropriate();
        }

        /// <summary>
        /// Runs onData only for a non-null cell with a non-null entry and silently skips every
        /// other case, so callers can pass a neighbour that may be null.
        /// </summary>
        private void OnData(ILayoutCell cell, Action<LayoutCellData> onData)
        {
            LayoutCellData data;

            if (cell != null && LayoutDataMap.TryGetValue(cell, out data) && data != null)
            {
                onData(data);
            }
        }

        /// <summary>
        /// Runs perform immediately when nothing is pending and no layout is running; otherwise it
        /// runs after the next LayoutFinished. If cells are pending while suspended, the action
        /// waits for the layout that follows Resume. A null action is ignored.
        /// </summary>
        public void PerformOnLayoutFinished(Action perform)
        {
            if (perform != null)
            {
                if (PendingRequests.Count > 0 || IsLayoutPerforming)
                {
                    EventHandler handler = null;

                    // The handler detaches itself before calling perform, so each action runs
                    // once. Removing it while the event is being raised is fine, since the
                    // delegate being invoked is an immutable snapshot.
                    handler = (a, b) =>
                    {
                        LayoutFinished -= handler;
                        perform();
                    };

                    LayoutFinished += handler;
                }
                else
                {
                    perform();
                }
            }
        }

        public bool IsLayoutPerforming
        {
            get;
            private set;
        }

        /// <summary>
        /// Re-entrancy guard: a notification raised while PerformLayout runs only queues its cell.
        /// LayoutFinished fires after the flag is cleared, so its handlers may start another
        /// layout. If PerformLayout throws, the flag is still cleared but LayoutFinished is not
        /// raised.
        /// </summary>
        private void UpdateLayoutIfAppropriate()
        {
            if (!IsSuspended && IsLayoutPerforming == false && PendingRequests.Any())
            {
                IsLayoutPerforming = true;

                try
                {
                    PerformLayout();
                }
                finally
                {
                    IsLayoutPerforming = false;
                }

                OnLayoutFinished(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Lazy depth-first pre-order walk of the subtree, excluding the cell itself, using an
        /// explicit stack instead of recursion. Children are pushed in reverse so the first child
        /// is popped first. Example: a root with children A and B, where A has child A1. The stack
        /// [B, A] pops A, then [B, A1] pops A1, then B, giving A, A1, B. Throws on a null cell.
        /// </summary>
        private static IEnumerable<ILayoutCell> Descendants(ILayoutCell cell)
        {
            Require.NotNull(cell, "cell");

            List<ILayoutCell> stack = new List<ILayoutCell>();

            for (; ; )
            {
                ILayoutCell[] children = cell.ChildCells().ToArray();

                if (children.Length > 0)
                {
                    Array.Reverse(children);
                    stack.AddRange(children);
                }

                if (stack.Count == 0)
                {
                    break;
                }

                cell = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);

                yield return cell;
            }
        }

        /// <summary>
        /// Counts ParentCell hops until null, so a cell without a parent gives 0.
        /// </summary>
        private static int CountAncestors(ILayoutCell cell)
        {
            int count = 0;

            while ((cell = cell.ParentCell) != null)
            {
                count++;
            }

            return count;
        }

        /// <summary>
        /// Takes a series of dirty layout cells and asks them to update their states and bounds.
        /// </summary>
        /// <remarks>
        /// Layout is performed in two passes: Size negotation, followed by position negotiation.
        /// </remarks>
        private void PerformLayout()
        {
            //
            // Organize pending requests into levels

            var parentRequestLevels = PendingRequests
                .Select(cell => cell == RootCell ? RootParentCell : cell.ParentCell)
                .Distinct()
                .Where(parent => parent != null)
                .ToLookup(parent => CountAncestors(parent) + (parent == RootParentCell ? 0 : 1))
                .OrderBy(group => group.Key)
                .Select(group => new
                {
                    Level = group.Key,
                    ParentList = group.ToList()
                })
                .ToList();

            // The query above maps each pending cell to its parent, using RootParentCell for the
            // root and dropping other parentless cells. It keys parents by depth: RootParentCell
            // is level 0 and any other parent is its ancestor count plus one. The requests at
            // level L are the queued children of list L. This loop indexes the lists by level and
            // pads gaps, so levels 0 and 3 give [L0, empty, empty, L3]. The traversals may add
            // parents later.
            var parentRequestLevelLists = new List<List<ILayoutCell>>();

            for (int i = 0; i < parentRequestLevels.Count; i++)
            {
                while (parentRequestLevels[i].Level > parentRequestLevelLists.Count)
                {
                    parentRequestLevelLists.Add(new List<ILayoutCell>());
                }

                parentRequestLevelLists.Add(parentRequestLevels[i].ParentList);
            }

            // The traversals grow allRequests as they queue neighbours, while any notification
            // raised during layout lands in the new empty set.
            var allRequests = PendingRequests;
            PendingRequests = new HashSet<ILayoutCell>();

            TraverseBottomUp(parentRequestLevelLists, allRequests, false);

            TraverseTopDown(parentRequestLevelLists, allRequests, false);

            // Cells flagged during the first round get a second bottom-up and top-down round that
            // reads and fills their pass 2. The same level lists are reused, including parents
            // added in the first round.
            var pass2 = new HashSet<ILayoutCell>(allRequests.Where(cell => LayoutDataMap.ContainsKey(cell) && LayoutDataMap[cell].Pass2Pending));
            if (pass2.Count > 0)
            {
                TraverseBottomUp(parentRequestLevelLists, pass2, true);
                TraverseTopDown(parentRequestLevelLists, pass2, true);
            }

            // Every requested child reachable from the level lists that has a position and a data
            // entry is reported with its FinalBounds, whether or not the bounds moved. Cells with
            // a null Position are laid out through DefaultPosition but never reported.
            var changedPositions =
                (from parent in parentRequestLevelLists.SelectMany(list => list)
                 from child in parent.ChildCells().Where(child => (allRequests.Contains(child) || pass2.Contains(child)) && child.Position != null && LayoutDataMap.ContainsKey(child))
                 select new KeyValuePair<ILayoutCell, Rect32>(child, LayoutDataMap[child].FinalBounds))
                .ToList();

            // BoundsChanged fires only when at least one cell qualifies, and always before
            // LayoutFinished.
            if (changedPositions.Count > 0)
            {
                OnBoundsChanged(new LayoutBoundsChangedEventArgs(changedPositions.AsReadOnly()));
            }
        }

        public event EventHandler LayoutFinished;
        protected virtual void OnLayoutFinished(EventArgs e)
        {
            if (LayoutFinished != null)
                LayoutFinished(this, e);
        }

        public event LayoutBoundsChangedEventHandler BoundsChanged;
        protected virtual void OnBoundsChanged(LayoutBoundsChangedEventArgs e)
        {
            if (BoundsChanged != null)
                BoundsChanged(this, e);
        }

        /// <summary>
        /// Returns the queued children of that level's parents, in parent-list order and then child
        /// order; a parent with no queued children contributes nothing.
        /// </summary>
        private List<ILayoutCell> GetRequestsAtLevel(List<List<ILayoutCell>> parentRequestLevels, HashSet<ILayoutCell> allRequests, int level)
        {
            return parentRequestLevels[level]
                .SelectMany(parent => parent.ChildCells().Where(child => allRequests.Contains(child)))
                .ToList();
        }

        /// <summary>
        /// Returns null for cells without data. In the second round it prefers a finished pass 2
        /// (see LayoutCellData.GetLatestPass), so comparisons use the freshest values.
        /// </summary>
        private LayoutCellData.LayoutPass GetLatestPass(ILayoutCell cell, bool forSecondPass)
        {
            LayoutCellData data;

            if (!LayoutDataMap.TryGetValue(cell, out data) || data == null)
                return null;

            return forSecondPass ? data.GetLatestPass() : data.Pass1;
        }

        /// <summary>
        /// Write-side counterpart of GetLatestPass. In the second round it creates pass 2 on demand
        /// as a copy of pass 1, so second-round updates never touch pass 1.
        /// </summary>
        private LayoutCellData.LayoutPass GetOrCreatePass(ILayoutCell cell, bool forSecondPass)
        {
            LayoutCellData data;

            if (!LayoutDataMap.TryGetValue(cell, out data) || data == null)
                return null;

            return forSecondPass ? data.GetOrCreatePass2() : data.Pass1;
        }

        /// <summary>
        /// Negotiates sizes, starting at the deepest level and working up towards the root.
        /// </summary>
        private void TraverseBottomUp(List<List<ILayoutCell>> parentRequestLevels, HashSet<ILayoutCell> allRequests, bool isSecondPass)
        {
            Require.NotNull(parentRequestLevels, "parentRequestLevels");
            Require.NotNull(allRequests, "allRequests");

            // Deepest level first, and within a level from last to first. A cell's size depends on
            // its following sibling and first child, and this order settles both of those before
            // the cell is visited.
            for (int level = parentRequestLevels.Count - 1; level >= 0; level--)
            {
                List<ILayoutCell> requests = GetRequestsAtLevel(parentRequestLevels, allRequests, level);

                for (int i = requests.Count - 1; i >= 0; i--)
                {
                    ILayoutCell cell = requests[i];

                    LayoutCellData data;
                    bool hasData = LayoutDataMap.TryGetValue(cell, out data);

                    // Positions are asked even for cells without data; only storing the result and
                    // propagating it are skipped for them.
                    ILayoutPosition position = cell.Position ?? DefaultPosition.Instance;
                    LayoutSizeRequest sizeRequest = position.GetSizeRequest(new LayoutSizeInput(this, cell, isSecondPass));

                    if (!hasData)
                        continue;

                    if (!isSecondPass)
                    {
                        LayoutCellData adjacentData;

                        ILayoutCell nextCell = cell.NextCell;
                        // In the first round, a next sibling or first child whose finished pass 2
                        // differs from its pass 1 means this cell needs a second round too.
                        // SetPass2Pending runs first because it discards a finished pass 2;
                        // GetOrCreatePass2 then returns a fresh copy of pass 1, which is seeded
                        // with the neighbour's pass-2 size state.
                        if (nextCell != null && LayoutDataMap.TryGetValue(nextCell, out adjacentData) && adjacentData.Pass2RequiredForAdjacentCells && !adjacentData.Pass2Pending)
                        {
                            data.SetPass2Pending();
                            data.GetOrCreatePass2().SizeFollowingSiblingState = adjacentData.Pass2.SizeRequest.State;
                        }

                        ILayoutCell firstChildCell = cell.FirstChildCell;
                        if (firstChildCell != null && LayoutDataMap.TryGetValue(firstChildCell, out adjacentData) && adjacentData.Pass2RequiredForAdjacentCells && !adjacentData.Pass2Pending)
                        {
                            data.SetPass2Pending();
                            data.GetOrCreatePass2().SizeChildState = adjacentData.Pass2.SizeRequest.State;
                        }
                    }

                    LayoutCellData.LayoutPass pass = isSecondPass ? data.GetOrCreatePass2() : data.Pass1;

                    // Cells whose parameters ask for two-pass layout are flagged on every
                    // first-round visit, independent of their neighbours.
                    if (!isSecondPass && cell.Parameters.UseTwoPassLayout)
                    {
                        data.SetPass2Pending();
                    }

                    // An unchanged size request stops propagation, so neighbours and ancestors are
                    // revisited only when something they read has changed.
                    if (pass.SizeRequest.Equals(sizeRequest))
                        continue;

                    pass.SizeRequest = sizeRequest;

                    ILayoutCell parentCell = cell.ParentCell;
                    if (parentCell == null)
                        continue;

                    //
                    // the preceding sibling depends on our size state, so it must be asked again
                    //
                    ILayoutCell previousCell = cell.PreviousCell;
                    if (previousCell != null)
                    {
                        LayoutCellData.LayoutPass previousPass = GetLatestPass(previousCell, isSecondPass);

                        if (previousPass != null && previousPass.SizeFollowingSiblingState != pass.SizeRequest.State)
                        {
                            GetOrCreatePass(previousCell, isSecondPass).SizeFollowingSiblingState = pass.SizeRequest.State;

                            // A previous sibling that wasn't queued is inserted at index i, so the
                            // loop visits it next. Example: with requests [A, C], C is at i = 1
                            // and B is inserted, giving [A, B, C]. i++ makes i 2, the loop's i--
                            // brings it back to 1, so B is visited, then A.
                            if (allRequests.Add(previousCell))
                            {
                                requests.Insert(i, previousCell);
                                i++;
                            }
                        }
                    }

                    //
                    // the parent depends on its first child's size state
                    //
                    LayoutCellData.LayoutPass parentPass = GetLatestPass(parentCell, isSecondPass);
                    if (parentPass != null && parentPass.SizeChildState != pass.SizeRequest.State)
                    {
                        // Only the first child's size state is written into the parent. Any child
                        // whose state differs from the parent's recorded one still queues the
                        // parent.
                        if (parentCell.FirstChildCell == cell)
                        {
                            GetOrCreatePass(parentCell, isSecondPass).SizeChildState = pass.SizeRequest.State;
                        }

                        if (allRequests.Add(parentCell))
                        {
                            // To queue the parent, its own parent (RootParentCell for the root) is
                            // added to the level above. GetRequestsAtLevel reads that list only
                            // when the loop reaches level - 1, so the parent is picked up there.
                            List<ILayoutCell> parentLevel = parentRequestLevels[level - 1];
                            ILayoutCell grandParentCell = parentCell == RootCell ? RootParentCell : parentCell.ParentCell;

                            if (grandParentCell != null && !parentLevel.Contains(grandParentCell))
                            {
                                parentLevel.Add(grandParentCell);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Negotiates bounds, starting at the root and working down towards the deepest level.
        /// </summary>
        private void TraverseTopDown(List<List<ILayoutCell>> parentRequestLevels, HashSet<ILayoutCell> allRequests, bool isSecondPass)
        {
            // Root level first and, within a level, first to last. A cell's bounds input comes
            // from its parent (for a first child) or from its previous sibling, and this order
            // settles both before the cell is visited.
            for (int level = 0; level < parentRequestLevels.Count; level++)
            {
                List<ILayoutCell> requests = GetRequestsAtLevel(parentRequestLevels, allRequests, level);

                for (int i = 0; i < requests.Count; i++)
                {
                    ILayoutCell cell = requests[i];

                    LayoutCellData data;
                    bool hasData = LayoutDataMap.TryGetValue(cell, out data);

                    ILayoutPosition position = cell.Position ?? DefaultPosition.Instance;
                    LayoutBoundsRequest boundsRequest = position.GetBoundsRequest(new LayoutBoundsInput(this, cell, isSecondPass));

                    if (!hasData)
                        continue;

                    LayoutCellData.LayoutPass pass = isSecondPass ? data.GetOrCreatePass2() : data.Pass1;

                    if (!isSecondPass)
                    {
                        LayoutCellData adjacentData;

                        ILayoutCell previousCell = cell.PreviousCell;
                        // First-round check mirroring TraverseBottomUp. A previous sibling with a
                        // finished pass 2 that differs from its pass 1 flags this cell; for a
                        // first child, the parent plays that role. The cell's pass-2 bounds input
                        // is seeded from that neighbour's pass-2 output.
                        if (previousCell != null && LayoutDataMap.TryGetValue(previousCell, out adjacentData) && adjacentData.Pass2RequiredForAdjacentCells && !adjacentData.Pass2Pending)
                        {
                            data.SetPass2Pending();
                            data.GetOrCreatePass2().BoundsInputState = adjacentData.Pass2.BoundsRequest.FollowingSiblingState;
                        }
                        else if (previousCell == null)
                        {
                            ILayoutCell parentCell = cell.ParentCell;
                            if (parentCell != null && LayoutDataMap.TryGetValue(parentCell, out adjacentData) && adjacentData.Pass2RequiredForAdjacentCells && !adjacentData.Pass2Pending)
                            {
                                data.SetPass2Pending();
                                data.GetOrCreatePass2().BoundsInputState = adjacentData.Pass2.BoundsRequest.FirstChildState;
                            }
                        }
                    }

                    // An unchanged bounds request ends the visit. In the second round it still
                    // marks pass 2 as finished, because the setter below doesn't notify when the
                    // value is equal.
                    if (pass.BoundsRequest.Equals(boundsRequest))
                    {
                        if (isSecondPass)
                        {
                            data.SetPass2BoundsRequestComplete();
                        }

                        continue;
                    }

                    // The assignment notifies LayoutCellData. On pass 1 it sends an existing pass
                    // 2 back to Pending; on pass 2 it marks the bounds as finished.
                    pass.BoundsRequest = boundsRequest;

                    //
                    // the first child takes its input state from our bounds request
                    //
                    ILayoutCell firstChildCell = cell.FirstChildCell;
                    if (firstChildCell != null)
                    {
                        LayoutState firstChildState = boundsRequest.FirstChildState;
                        LayoutCellData.LayoutPass childPass = GetLatestPass(firstChildCell, isSecondPass);
                        LayoutCellData childData;

                        if (childPass != null && childPass.BoundsInputState != firstChildState)
                        {
                            GetOrCreatePass(firstChildCell, isSecondPass).BoundsInputState = firstChildState;

                            // A newly queued first child is reached by putting this cell into the
                            // next level's parent list, creating that level if the walk had none;
                            // GetRequestsAtLevel reads that list when the loop gets there.
                            if (allRequests.Add(firstChildCell))
                            {
                                if (parentRequestLevels.Count <= level + 1)
                                {
                                    parentRequestLevels.Add(new List<ILayoutCell>());
                                }

                                List<ILayoutCell> childLevel = parentRequestLevels[level + 1];
                                if (!childLevel.Contains(cell))
                                {
                                    childLevel.Add(cell);
                                }
                            }
                        }
                        else if (!isSecondPass && LayoutDataMap.TryGetValue(firstChildCell, out childData) && childData.Pass2 != null)
                        {
                            // If the first child's input didn't change, its pass-2 size state is
                            // still copied into this cell's pass 2. When this creates the cell's
                            // pass 2, the cell is also flagged for the second round.
                            data.GetOrCreatePass2().SizeChildState = childData.Pass2.SizeRequest.State;
                        }
                    }

                    //
                    // the following sibling takes its input state from our bounds request
                    //
                    if (cell.ParentCell != null)
                    {
                        // Only cells with a parent pass state to a next sibling, so the root's own
                        // siblings are never touched.
                        ILayoutCell nextCell = cell.NextCell;
                        if (nextCell != null)
                        {
                            // In the second round this creates the sibling's pass 2 even when
                            // nothing is then written to it.
                            LayoutCellData.LayoutPass nextPass = GetOrCreatePass(nextCell, isSecondPass);

                            if (nextPass != null && nextPass.BoundsInputState != pass.BoundsRequest.FollowingSiblingState)
                            {
                                nextPass.BoundsInputState = pass.BoundsRequest.FollowingSiblingState;

                                if (allRequests.Add(nextCell))
                                {
                                    // A sibling that wasn't queued is inserted directly after the
                                    // current cell, so it is visited next with the input just
                                    // written. The continue below skips the pass-2 sync.
                                    requests.Insert(i + 1, nextCell);
                                }

                                continue;
                            }

                            LayoutCellData nextData;
                            // If the sibling's input didn't change, the first round copies the
                            // sibling's pass-2 size state into this cell's pass 2; creating that
                            // pass 2 here also flags this cell.
                            if (!isSecondPass && LayoutDataMap.TryGetValue(nextCell, out nextData) && nextData.Pass2 != null)
                            {
                                data.GetOrCreatePass2().SizeFollowingSiblingState = nextData.Pass2.SizeRequest.State;
                            }
                        }
                    }
                }
            }
        }

        #region Layout Algorithm Data Objects

        /// <summary>
        /// This class exists alongside the LayoutManager, parallel to the actual layout data objects being managed by the layout.
        ///
        /// It is used to store information about the positioning, sizing, and state information about the layout cells.
        /// </summary>
        private class LayoutCellData
        {
            /// <summary>
            /// Pass 1 always exists. Pass 2 is created on demand as a copy of pass 1 and can be
            /// discarded and recreated.
            /// </summary>
            private readonly LayoutPass _Pass1;
            private LayoutPass _Pass2;

            /// <summary>
            /// Status moves from None to Pending, then to SizeRequestComplete and
            /// BoundsRequestComplete as the second round sets the size request and then the bounds
            /// request. SetPass2Pending returns it to Pending.
            /// </summary>
            private Pass2Status _Pass2Status;

            private enum Pass2Status
            {
                None,

                Pending,

                SizeRequestComplete,

                BoundsRequestComplete
            }

            public LayoutCellData()
            {
                _Pass1 = new LayoutPass(this);
            }

            public bool RemovedFromLayout
            {
                get;
                set;
            }

            public LayoutPass Pass1
            {
                get
                {
                    return _Pass1;
                }
            }

            public LayoutPass Pass2
            {
                get
                {
                    return _Pass2;
                }
            }

            /// <summary>
            /// Returns true if a second pass is required as Pass 1 was somehow inaccurate.
            /// </summary>
            public bool Pass2RequiredForAdjacentCells
            {
                get
                {
                    // Example: if pass 2 equals pass 1 in both requests, the second round changed
                    // nothing, so neighbours need no second round of their own.
                    return Pass2 != null && (!Pass2.SizeRequest.Equals(Pass1.SizeRequest) || !Pass2.BoundsRequest.Equals(Pass1.BoundsRequest));
                }
            }

            /// <summary>
            /// Returns true if this pass requires a second pass.
            /// </summary>
            public bool Pass2Pending
            {
                get
                {
                    // Stays true until the bounds request is finished, so neither neighbours nor
                    // GetLatestPass trust a half-done pass 2.
                    return _Pass2Status == Pass2Status.Pending || _Pass2Status == Pass2Status.SizeRequestComplete;
                }
            }

            /// <summary>
            /// Returns true if requesting a size on the second pass has been completed.
            /// </summary>
            public bool Pass2SizeRequestComplete
            {
                get
                {
                    return _Pass2Status == Pass2Status.SizeRequestComplete || _Pass2Status == Pass2Status.BoundsRequestComplete;
                }
            }

            /// <summary>
            /// Returns true if requesting bounds on the second pass has been completed.
            /// </summary>
            public bool Pass2BoundsRequestComplete
            {
                get
                {
                    return _Pass2Status == Pass2Status.BoundsRequestComplete;
                }
            }

            /// <summary>
            /// Indicates that part 2 of the layout process should start for this cell.
            /// </summary>
            public void SetPass2Pending()
            {
                // A finished pass 2 is dropped so the next GetOrCreatePass2 starts again from pass
                // 1; a pass 2 still in progress is kept.
                if (Pass2BoundsRequestComplete || Pass2SizeRequestComplete)
                {
                    _Pass2 = null;
                }

                _Pass2Status = Pass2Status.Pending;
            }

            private void SetPass2SizeRequestComplete()
            {
                // GetOrCreatePass2 sets Pending when it creates pass 2, so the status is assigned
                // after that call.
                GetOrCreatePass2();

                _Pass2Status = Pass2Status.SizeRequestComplete;
            }

            public void SetPass2BoundsRequestComplete()
            {
                GetOrCreatePass2();

                _Pass2Status = Pass2Status.BoundsRequestComplete;
            }

            public LayoutPass GetLatestPass()
            {
                // Example: status Pending gives pass 1 even if pass 2 exists. Status
                // BoundsRequestComplete gives pass 2. With no pass 2, pass 1 is returned.
                return Pass2Pending ? Pass1 : Pass2 ?? Pass1;
            }

            public LayoutPass GetOrCreatePass2()
            {
                if (_Pass2 == null)
                {
                    // Pass 2 starts from pass 1's values. The initializer's setters run before the
                    // new pass is stored in _Pass2, so their notifications match neither pass and
                    // change no status.
                    _Pass2 = new LayoutPass(this)
                    {
                        BoundsInputState = _Pass1.BoundsInputState,
                        BoundsRequest = Pass1.BoundsRequest,
                        SizeChildState = Pass1.SizeChildState,
                        SizeFollowingSiblingState = Pass1.SizeFollowingSiblingState,
                        SizeRequest = Pass1.SizeRequest
                    };

                    _Pass2Status = LayoutManager.LayoutCellData.Pass2Status.Pending;
                }

                return _Pass2;
            }

            /// <summary>
            /// Change notification from a pass that we're inside of.
            /// </summary>
            private void NotifyPassPropertyChanged(LayoutPass pass, string propertyName)
            {
                // Any change to pass 1 makes an existing pass 2 stale, so it goes back to Pending
                // and is discarded if it was finished. Changes to pass 2's input states leave its
                // status alone; only its two requests move it.
                if (pass == Pass1)
                {
                    if (_Pass2 != null)
                        SetPass2Pending();
                }
                else if (pass == _Pass2)
                {
                    if (propertyName == "SizeRequest")
                        SetPass2SizeRequestComplete();
                    else if (propertyName == "BoundsRequest")
                        SetPass2BoundsRequestComplete();
                }
            }

            /// <summary>
            /// This represents the final bounds of the cell, which very well
            /// may be different to what was requested in the first pass, and which is
            /// even fed back into the cell when it is asked to calculate its layout a second
            /// time due to a change being signalled.
            /// </summary>
            public Rect32 FinalBounds
            {
                get
                {
                    // Bounds come from pass 2 once it is finished, otherwise from pass 1.
                    return GetLatestPass().BoundsRequest.Bounds;
                }
            }

            /// <summary>
            /// Setters notify the owning LayoutCellData only on an actual change. LayoutState
            /// values are compared with != and the two requests with Equals.
            /// </summary>
            public class LayoutPass
            {
                private readonly LayoutCellData CellData;

                private LayoutState _SizeFollowingSiblingState;

                private LayoutState _SizeChildState;

                private LayoutSizeRequest _SizeRequest;

                private LayoutState _BoundsInputState;

                private LayoutBoundsRequest _BoundsRequest;

                public LayoutPass(LayoutCellData cellData)
                {
                    Require.NotNull(cellData, "cellData");

                    CellData = cellData;
                }

                public LayoutState SizeFollowingSiblingState
                {
                    get
                    {
                        return _SizeFollowingSiblingState;
                    }

                    set
                    {
                        if (_SizeFollowingSiblingState != value)
                        {
                            _SizeFollowingSiblingState = value;
                            CellData.NotifyPassPropertyChanged(this, "SizeFollowingSiblingState");
                        }
                    }
                }

                public LayoutState SizeChildState
                {
                    get
                    {
                        return _SizeChildState;
                    }

                    set
                    {
                        if (_SizeChildState != value)
                        {
                            _SizeChildState = value;
                            CellData.NotifyPassPropertyChanged(this, "SizeChildState");
                        }
                    }
                }

                public LayoutSizeRequest SizeRequest
                {
                    get
                    {
                        return _SizeRequest;
                    }

                    set
                    {
                        if (!_SizeRequest.Equals(value))
                        {
                            _SizeRequest = value;
                            CellData.NotifyPassPropertyChanged(this, "SizeRequest");
                        }
                    }
                }

                public LayoutState BoundsInputState
                {
                    get
                    {
                        return _BoundsInputState;
                    }

                    set
                    {
                        if (_BoundsInputState != value)
                        {
                            _BoundsInputState = value;
                            CellData.NotifyPassPropertyChanged(this, "BoundsInputState");
                        }
                    }
                }

                public LayoutBoundsRequest BoundsRequest
                {
                    get
                    {
                        return _BoundsRequest;
                    }

                    set
                    {
                        if (!_BoundsRequest.Equals(value))
                        {
                            _BoundsRequest = value;
                            CellData.NotifyPassPropertyChanged(this, "BoundsRequest");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Base class for size and bounds request information.
        /// </summary>
        private abstract class LayoutInput : ILayoutInput
        {
            protected readonly LayoutManager LayoutManager;
            protected readonly bool IsSecondPass;

            public LayoutInput(LayoutManager layoutManager, ILayoutCell cell, bool isSecondPass)
            {
                LayoutManager = layoutManager;
                LayoutCell = cell;
                IsSecondPass = isSecondPass;
            }

            public ILayoutCell LayoutCell
            {
                get;
                private set;
            }

            /// <summary>
            /// Lets a position read the stored results of any cell, not just its own.
            /// </summary>
            public LayoutSizeRequest GetSizeRequest(ILayoutCell cell)
            {
                return SelectFromPass((data) => data.Pass2SizeRequestComplete, (p, i) => p.SizeRequest, cell);
            }

            public virtual LayoutBoundsRequest GetBoundsRequest(ILayoutCell cell)
            {
                return SelectFromPass((data) => data.Pass2BoundsRequestComplete, (p, i) => p.BoundsRequest, cell);
            }

            protected TResult SelectFromPass<TResult>(Func<LayoutCellData, bool> preferSecondPass, Func<LayoutCellData.LayoutPass, int,TResult> onPass, ILayoutCell cell)
            {
                LayoutCellData data;
                if (cell != null && LayoutManager.LayoutDataMap.TryGetValue(cell, out data))
                {
                    // The first round always uses pass 1. In the second round, pass 2 is used only
                    // when the predicate says that part of pass 2 is finished for the looked-up
                    // cell; the selector is told which pass (1 or 2). Example: a sibling with
                    // status SizeRequestComplete yields its pass-2 size request but its pass-1
                    // bounds request.
                    LayoutCellData.LayoutPass pass = IsSecondPass && preferSecondPass(data) ? data.Pass2 ?? data.Pass1 : data.Pass1;

                    if (pass != null)
                    {
                        return onPass(pass, pass == data.Pass1 ? 1 : 2);
                    }
                }

                // Null cells and cells with no data entry, such as the anonymous root parent, give
                // the default result.
                return default(TResult);
            }
        }

        private sealed class LayoutSizeInput : LayoutInput, ILayoutSizeInput
        {
            public LayoutSizeInput(LayoutManager layoutManager, ILayoutCell cell, bool isSecondPass) : base(layoutManager, cell, isSecondPass)
            {
            }

            public LayoutState FollowingSiblingState
            {
                get
                {
                    return SelectFromPass((data) => data.Pass2SizeRequestComplete, (p, i) =>
                    {
                        // When this cell's own pass-2 size isn't finished yet in the second round
                        // (i == 1), a next sibling that already finished its pass-2 size supplies
                        // the state directly.
                        if (IsSecondPass && i == 1)
                        {
                            LayoutCellData followingData;
                            ILayoutCell followingCell = LayoutCell.NextCell;

                            if (followingCell != null && LayoutManager.LayoutDataMap.TryGetValue(followingCell, out followingData))
                            {
                                if (followingData.Pass2 != null && followingData.Pass2SizeRequestComplete)
                                {
                                    return followingData.Pass2.SizeRequest.State;
                                }
                            }
                        }

                        return p.SizeFollowingSiblingState;
                    },
                    LayoutCell);
                }
            }

            public LayoutState ChildState
            {
                get
                {
                    // Same fallback as FollowingSiblingState, reading the first child's finished
                    // pass-2 size state instead.
                    return SelectFromPass((data) => data.Pass2SizeRequestComplete, (p, i) =>
                    {
                        if (IsSecondPass && i == 1)
                        {
                            LayoutCellData childData;
                            ILayoutCell childCell = LayoutCell.FirstChildCell;

                            if (childCell != null && LayoutManager.LayoutDataMap.TryGetValue(childCell, out childData))
                            {
                                if (childData.Pass2 != null && childData.Pass2SizeRequestComplete)
                                {
                                    return childData.Pass2.SizeRequest.State;
                                }
                            }
                        }

                        return p.SizeChildState;
                    },
                    LayoutCell);
                }
            }

            public override LayoutBoundsRequest GetBoundsRequest(ILayoutCell cell)
            {
                if (IsSecondPass)
                {
                    return base.GetBoundsRequest(cell);
                }

                // In the first round sizes are negotiated before any bounds exist, so positions
                // get an empty bounds request rather than values from an earlier layout. In the
                // second round they see the stored results.
                return new LayoutBoundsRequest();
            }
        }

        private sealed class LayoutBoundsInput : LayoutInput, ILayoutBoundsInput
        {
            public LayoutBoundsInput(LayoutManager layoutManager, ILayoutCell cell, bool isSecondPass) : base(layoutManager, cell, isSecondPass)
            {
            }

            public LayoutState State
            {
                get
                {
                    return SelectFromPass((data) => data.Pass2BoundsRequestComplete, (p, i) =>
                    {
                        // While this cell's pass-2 bounds aren't finished, the input comes from
                        // the previous sibling's pass 2, or for a first child the parent's pass 2,
                        // once that neighbour's pass-2 size is finished. Otherwise the stored
                        // input state is used.
                        if (IsSecondPass && i == 1)
                        {
                            LayoutCellData checkCell;

                            ILayoutCell precedingCell = LayoutCell.PreviousCell;

                            if (precedingCell != null)
                            {
                                if (LayoutManager.LayoutDataMap.TryGetValue(precedingCell, out checkCell))
                                {
                                    if (checkCell.Pass2 != null && checkCell.Pass2SizeRequestComplete)
                                    {
                                        return checkCell.Pass2.BoundsRequest.FollowingSiblingState;
                                    }
                                }
                            }
                            else
                            {
                                ILayoutCell parentCell = LayoutCell.ParentCell;
                                if (parentCell != null && LayoutManager.LayoutDataMap.TryGetValue(parentCell, out checkCell))
                                {
                                    if (checkCell.Pass2 != null && checkCell.Pass2SizeRequestComplete)
                                    {
                                        return checkCell.Pass2.BoundsRequest.FirstChildState;
                                    }
                                }
                            }
                        }

                        return p.BoundsInputState;
                    },
                    LayoutCell);
                }
            }
        }

        #endregion Layout Algorithm Data Objects

        /// <summary>
        /// This cell exists simply to compare and retrieve data for the root cell in the traversal bottom up process.
        /// When crawling the tree we assume all cells are part of the request list, and this assumption is based on
        /// the fact that a root cell exists for checking eligibility.
        /// 
        /// With no explicit root cell (it's not at the root of the element hierarchy so doesn't actually exist as external
        /// to the layout manager control flow, such as within XAML).
        /// </summary>
        private sealed class AnonymousLayoutCell : ILayoutCell
        {
            private readonly ILayoutPosition _Position;

            private readonly ILayoutCell _Parent;

            private readonly ILayoutCell _FirstChildCell;

            private readonly ILayoutCell _PreviousCell;

            private readonly ILayoutCell _NextCell;

            /// <summary>
            /// Only the manager's root parent is built this way, with the root as first child and
            /// every other link null.
            /// </summary>
            public AnonymousLayoutCell(ILayoutPosition position, ILayoutCell parent, ILayoutCell firstChildCell, ILayoutCell previous, ILayoutCell next)
            {
                _Position = position;
                _Parent = parent;
                _FirstChildCell = firstChildCell;
                _PreviousCell = previous;
                _NextCell = next;
            }

            public ILayoutPosition Position
            {
                get
                {
                    return _Position;
                }
            }

            public ILayoutCell ParentCell
            {
                get
                {
                    return _Parent;
                }
            }

            public ILayoutCell FirstChildCell
            {
                get
                {
                    return _FirstChildCell;
                }
            }

            public ILayoutCell PreviousCell
            {
                get
                {
                    return _PreviousCell;
                }
            }

            public ILayoutCell NextCell
            {
                get
                {
                    return _NextCell;
                }
            }

            public ILayoutParameters Parameters
            {
                get
                {
                    return LayoutParameters.Default;
                }
            }

            public Size32 GetCompressedSize(ILayoutSizeInput input)
            {
                return Size32.Empty;
            }

            public Size32 GetRequestedSize(ILayoutBoundsInput input)
            {
                // The anonymous cell has no data entry, so this lookup returns the size of the
                // default size request.
                return input.GetSizeRequest(this).Size;
            }
        }

        /// <summary>
        /// Used for any cell whose Position is null; one shared instance is enough because it holds
        /// no state.
        /// </summary>
        private sealed class DefaultPosition : AbstractLayoutPosition
        {
            public static readonly DefaultPosition Instance = new DefaultPosition();

            private DefaultPosition()
            {
            }

            public override LayoutBoundsRequest GetBoundsRequest(ILayoutBoundsInput boundsInput)
            {
                // Places the cell at the origin with the size it requests, then clips it through
                // the base class.
                Size32 size = boundsInput.LayoutCell.GetRequestedSize(boundsInput);
                Rect32 bounds = ClipBounds(boundsInput, new Rect32(Point32.Empty, size));

                // The input state passes through unchanged as the following sibling's state. The
                // first child gets a state built from the clipped size and the cell's padding.
                return new LayoutBoundsRequest(
                    bounds,
                    boundsInput.State,
                    LayoutState.WithLayoutAreaSize(bounds.Size, boundsInput.LayoutCell.Parameters.LayoutPadding));
            }
        }
    }
}
