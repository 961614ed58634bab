/*
 * Implements a list view that holds arbitrary objects, tracks one selected index, and measures,
 * paints and navigates its rows through a replaceable item handler. Every edit of Items passes
 * through ItemCollection, which raises ItemsRemoving before a removal and then calls the view's
 * private OnItemsUpdated. That method shifts the row-height cache, re-lays out, moves the
 * selection and repaints the changed strip. Row geometry comes from a single fixed height, or from
 * VariableHeightCache, which computes each row's Y and height on demand; the cache is used when
 * overflow is not Clip or the handler reports variable heights, and is rebuilt when the handler,
 * overflow mode or font changes. Selection changes run inside a counted suspend/resume pair, so a
 * batch of changes raises at most one SelectedItemChanged per outermost resume, plus
 * SelectedItemChangedByUser when the change came from mouse or command input.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective;
using Skybound.TextRendering;

namespace Skybound.XApp
{
    public class XListView : XView
    {
        public XListView()
        {
        }

        /// <summary>
        /// Goes through the ItemHandler setter, so a null handler throws InvalidOperationException
        /// and the height cache is rebuilt for the new handler.
        /// </summary>
        public XListView(XListItemHandler itemHandler)
        {
            this.ItemHandler = itemHandler;
        }

        /// <summary>
        /// Chains to the handler constructor so the handler is in place before the items are added
        /// and measured.
        /// </summary>
        public XListView(IEnumerable<object> items, XListItemHandler itemHandler)
            : this(itemHandler)
        {
            this.Items.AddRange(items);
        }

        #region Selection

        /// <summary>
        /// Nesting depth of SuspendSelectionEvents calls; change events are raised only when it
        /// drops back to zero.
        /// </summary>
        private int SuspendSelectionEventsStackCount;

        public int SelectedIndex
        {
            get { return this._SelectedIndex; }
            set
            {
                this.SetSelectedIndex(value, false);
            }
        }
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        private int _SelectedIndex = -1;

        public void SetSelectedIndex(int index, bool byUser)
        {
            // The suspend/resume bracket means this call, and any nested selection changes, raise
            // at most one change event, and only if SelectedItem actually differs at the end.
            this.SuspendSelectionEvents();

            int oldIndex = this._SelectedIndex;

            // Clamps to -1..Count-1: with 5 items, 7 becomes 4 and -3 becomes -1 (no selection).
            index = Math.Max(Math.Min(index, this.Items.Count - 1), -1);
            // User input never lands on an unselectable row; the forward search starts at max(0,
            // index), so -1 here becomes the first selectable item, or stays -1 if none exists.
            if (byUser)
                index = this.GetNearestSelectableIndex(index, true);

            this._SelectedIndex = index;

            // The old index may now be outside Items after removals, so it is only repainted while
            // it still names a row.
            if (oldIndex >= 0 && oldIndex < this.Items.Count)
            {
                Rect32 oldBounds = this.GetItemLocalBounds(oldIndex);
                // The repaint strip is widened to the parent's width (or this view's own width
                // with no parent) instead of the padded item width.
                this.RequestRepaint(
                    oldBounds.SetWidthCopy(NullSafe.IfNotNull(
                        this.ParentView,
                        v => v.Width,
                        this.Width)));
            }

            if (index >= 0)
            {
                Rect32 bounds = this.GetItemLocalBounds(index);
                this.RequestRepaint(
                    bounds.SetWidthCopy(NullSafe.IfNotNull(
                        this.ParentView,
                        v => v.Width,
                        this.Width)));
            }

            this.ResumeSelectionEvents(byUser);
        }

        public event EventHandler SelectedItemChanged;
        /// <summary>
        /// Scrolls the new row into view before handlers run, and only when something is selected.
        /// </summary>
        protected virtual void OnSelectedItemChanged(EventArgs e)
        {
            if (this.SelectedItem != null)
                this.ScrollIntoView(this.GetItemLocalBounds(this.SelectedIndex));

            if (this.SelectedItemChanged != null)
                this.SelectedItemChanged(this, e);
        }

        /// <summary>
        /// Occurs when the <see cref="SelectedItem"/> property changes, but only
        /// as a result of user input.
        /// </summary>
        public event EventHandler SelectedItemChangedByUser;
        /// <summary>
        /// Raised only from ResumeSelectionEvents, after OnSelectedItemChanged, when the outermost
        /// resume passed byUser = true.
        /// </summary>
        protected virtual void OnSelectedItemChangedByUser(EventArgs e)
        {
            if (this.SelectedItemChangedByUser != null)
                this.SelectedItemChangedByUser(this, e);
        }

        public void SuspendSelectionEvents()
        {
            // Only the outermost suspend records the item, so nested calls compare against the
            // state before the whole batch.
            if (this.SuspendSelectionEventsStackCount == 0)
                this.SelectedItemAtSuspension = this.SelectedItem;

            this.SuspendSelectionEventsStackCount++;
        }

        public void ResumeSelectionEvents(bool byUser)
        {
            // Extra resumes with no matching suspend leave the count at zero instead of going
            // negative.
            if (this.SuspendSelectionEventsStackCount > 0)
                this.SuspendSelectionEventsStackCount--;

            if (this.SuspendSelectionEventsStackCount == 0)
            {
                // Compares items with object.Equals rather than indices, so moving between two
                // equal items, or an index shift that keeps the same item, raises no event.
                bool selectedItemChanged = !object.Equals(this.SelectedItemAtSuspension, this.SelectedItem);
                // Cleared so the view does not keep a reference to an item that may since have
                // been removed.
                this.SelectedItemAtSuspension = null;

                if (selectedItemChanged)
                {
                    this.OnSelectedItemChanged(EventArgs.Empty);
                    if (byUser)
                        this.OnSelectedItemChangedByUser(EventArgs.Empty);
                }
            }
        }

        private object SelectedItemAtSuspension
        {
            get;
            set;
        }

        public object SelectedItem
        {
            // ElementAtOrDefault returns null for -1, so "no selection" reads as null.
            get { return this.Items.ElementAtOrDefault(this.SelectedIndex); }
            // IndexOf gives -1 for an item not in the list, which clears the selection; for
            // duplicates the first match wins.
            set { this.SelectedIndex = this.Items.IndexOf(value); }
        }

        #endregion

        #region Items

        /// <summary>
        /// Collection whose every mutation reports to the owning view, so the height cache,
        /// selection and repaint stay in step with the contents.
        /// </summary>
        public class ItemCollection : Collection<object>
        {
            private readonly XListView ListView;
            internal ItemCollection(XListView owner)
            {
                this.ListView = owner;
            }

            public void AddRange(IEnumerable<object> items)
            {
                // Index Count with length 0 appends with a single notification.
                this.ReplaceRange(this.Count, 0, items);
            }

            public void RemoveRange(int index, int length)
            {
                this.ReplaceRange(index, length, new object[0]);
            }

            public void ReplaceRange(int index, int length, IEnumerable<object> items)
            {
                // index may equal Count (an insert at the end), while length may not reach past
                // the last item.
                Require.InRange(index, 0, this.Count, "index");
                Require.InRange(length, 0, this.Count - index, "length");
                Require.NotNull(items, "items");

                // ItemsRemoving fires once, before anything is removed, so handlers can still read
                // the doomed items.
                if (length > 0)
                    this.ListView.OnItemsRemoving(new XListViewItemsUpdatedEventArgs(index, length, 0));

                int numRemoved = 0;
                // Walks backward and calls base.RemoveItem directly, so the per-item overrides
                // below do not fire an event for each element and earlier indices stay valid while
                // removing.
                for (int i = index + length - 1; i >= index; i--)
                {
                    base.RemoveItem(i);
                    numRemoved++;
                }

                int numInserted = 0;
                foreach (object item in items)
                {
                    // Inserts go through base.InsertItem for the same reason; e.g. 5 items,
                    // ReplaceRange(1, 2, {a, b, c}) removes 2 then 1, inserts at 1, 2, 3, and
                    // reports (1, 2, 3) once.
                    base.InsertItem(index + numInserted, item);
                    numInserted++;
                }

                // An empty replacement of zero items is not reported.
                if (numRemoved > 0 || numInserted > 0)
                    this.ListView.OnItemsUpdated(index, numRemoved, numInserted);
            }

            /// <summary>
            /// Single-item Add and Insert from Collection&lt;object&gt; land here and are reported
            /// as one insertion.
            /// </summary>
            protected override void InsertItem(int index, object item)
            {
                base.InsertItem(index, item);
                this.ListView.OnItemsUpdated(index, 0, 1);
            }

            protected override void RemoveItem(int index)
            {
                this.ListView.OnItemsRemoving(new XListViewItemsUpdatedEventArgs(index, 1, 0));
                base.RemoveItem(index);
                this.ListView.OnItemsUpdated(index, 1, 0);
            }

            /// <summary>
            /// Clear is reported as removing the whole former count starting at 0.
            /// </summary>
            protected override void ClearItems()
            {
                int count = this.Count;
                this.ListView.OnItemsRemoving(new XListViewItemsUpdatedEventArgs(0, count, 0));
                base.ClearItems();
                this.ListView.OnItemsUpdated(0, count, 0);
            }

            /// <summary>
            /// Indexer assignment is reported as one removal plus one insertion at the same index,
            /// which invalidates that row's cached height.
            /// </summary>
            protected override void SetItem(int index, object item)
            {
                this.ListView.OnItemsRemoving(new XListViewItemsUpdatedEventArgs(index, 1, 0));
                base.SetItem(index, item);
                this.ListView.OnItemsUpdated(index, 1, 1);
            }
        }

        private XListView.ItemCollection _Items;
        public XListView.ItemCollection Items
        {
            // Created lazily on first access, bound to this view.
            get { return this._Items ?? (this._Items = new XListView.ItemCollection(this)); }
        }

        /// <summary>
        /// Runs after the collection has changed; index is checked against the new count.
        /// </summary>
        private void OnItemsUpdated(int index, int removed, int inserted)
        {
            Require.InRange(index, 0, this.Items.Count, "index");

            if (removed == 0 && inserted == 0)
                return;

            // The cache is shifted first, since the selection and bounds lookups below read row
            // positions from it.
            if (this._VariableHeightCache != null)
                this._VariableHeightCache.OnItemsUpdated(index, removed, inserted);

            this.InvalidatePosition();

            //update selection
            if (index + removed <= this.SelectedIndex)
            {
                // The changed range ends at or before the selection, so the selected row just
                // shifts: selected 5, two removed at 1 (1 + 2 <= 5) gives 5 + 0 - 2 = 3. With no
                // selection (-1) neither branch runs.
                this.SetSelectedIndex(this.GetNearestSelectableIndex(this.SelectedIndex + inserted - removed, true), false);
            }
            else if (index <= this.SelectedIndex && (index + removed) > this.SelectedIndex)
            {
                // The selected row itself was removed: selection moves to the row now at index (or
                // the last row), preferring an earlier selectable row. Both branches pass byUser =
                // false.
                this.SetSelectedIndex(this.GetNearestSelectableIndex(Math.Min(this.Items.Count - 1, index), false), false);
            }

            // The dirty strip starts at the bottom of the row before the change, or at the top of
            // the view when the change begins at 0.
            int top = (index > 0 ? this.GetItemLocalBounds(Math.Max(index - 1, 0)).Bottom : this.LocalTop);

            // An equal-count replacement leaves later rows in place, so only the replaced rows are
            // repainted (index 2, 1 for 1 ends at row 2's bottom); otherwise everything below
            // moves and the strip runs to the view's bottom.
            int btm =
                (inserted == removed && this.Items.Count > 0) ?
                    this.GetItemLocalBounds(Math.Min(this.Items.Count - 1, index + Math.Max(removed, inserted) - 1)).Bottom :
                    this.LocalBounds.Bottom;

            Rect32 invalidatedRegion = new Rect32(
                this.LocalLeft,
                top,
                NullSafe.IfNotNull(
                    this.ParentView,
                    v => v.Width,
                    this.Width),
                btm - top);

            this.RequestRepaint(invalidatedRegion);

            // The public ItemsUpdated event fires last, after cache, layout, selection and repaint
            // are all updated.
            this.OnItemsUpdated(new XListViewItemsUpdatedEventArgs(index, removed, inserted));
        }

        /// <summary>
        /// Raised before items leave the collection; RemoveCount gives how many will go and
        /// InsertCount is always 0.
        /// </summary>
        public event EventHandler<XListViewItemsUpdatedEventArgs> ItemsRemoving;
        protected virtual void OnItemsRemoving(XListViewItemsUpdatedEventArgs e)
        {
            if (this.ItemsRemoving != null)
                this.ItemsRemoving(this, e);
        }

        public event EventHandler<XListViewItemsUpdatedEventArgs> ItemsUpdated;
        protected virtual void OnItemsUpdated(XListViewItemsUpdatedEventArgs e)
        {
            if (this.ItemsUpdated != null)
                this.ItemsUpdated(this, e);
        }

        /// <summary>
        /// Like Items.RemoveRange, but when the selection is among the removed rows it moves
        /// forward to the row that takes over index, rather than OnItemsUpdated's backward
        /// preference.
        /// </summary>
        public void RemoveAndUpdateSelection(int index, int length)
        {
            Require.InRange(index, 0, this.Items.Count, "index");
            Require.InRange(length, 0, this.Items.Count - index, "length");

            // Only needed when the selected row is removed; otherwise OnItemsUpdated's shift is
            // already correct.
            bool suspendedSelectionEvents = this.SelectedIndex >= index && this.SelectedIndex < (index + length);
            if (suspendedSelectionEvents)
                this.SuspendSelectionEvents();

            this.Items.RemoveRange(index, length);

            if (suspendedSelectionEvents)
            {
                // The suspension spans the removal and this re-selection, so listeners see one
                // change event instead of two.
                this.SetSelectedIndex(this.GetNearestSelectableIndex(index, true), false);
                this.ResumeSelectionEvents(false);
            }
        }

        public void InvalidateVariableItemHeights()
        {
            // The cache is dropped only when rows are clipped and the handler reports fixed
            // heights; in every other case a new cache starts with all entries unknown.
            this._VariableHeightCache =
                this.Overflow == XTextOverflow.Clip && this.ItemHandler.UsesFixedItemHeight ?
                    null :
                    new XListView.VariableHeightCache(this);
        }

        /// <summary>
        /// Marks a range of rows for re-measurement, e.g. after their text changed, by reporting an
        /// equal-count replacement to the cache; it requests no repaint or layout.
        /// </summary>
        public void InvalidateVariableItemHeights(int index, int length)
        {
            Require.InRange(index, 0, this.Items.Count, "index");
            Require.InRange(length, 0, this.Items.Count - index, "length");

            // Does nothing in fixed-height mode, where there is nothing cached.
            if (this._VariableHeightCache != null && length > 0)
                this._VariableHeightCache.OnItemsUpdated(index, length, length);
        }

        #endregion

        #region Item Handling

        /// <summary>
        /// Defaults to a private handler instance, so the property is never null.
        /// </summary>
        private XListItemHandler _ItemHandler = new XListItemHandler();
        public XListItemHandler ItemHandler
        {
            get { return this._ItemHandler; }
            set
            {
                if (value == null)
                    throw new InvalidOperationException();

                if (this._ItemHandler != value)
                {
                    this._ItemHandler = value;

                    // A new handler may measure differently or switch between fixed and variable
                    // heights, so the cache is rebuilt before repaint and re-layout.
                    this.InvalidateVariableItemHeights();

                    this.RequestRepaint();
                    this.InvalidatePosition();
                }
            }
        }

        /// <summary>
        /// Null in fixed-height mode; GetIndexAtY and GetItemVerticalBounds branch on it.
        /// </summary>
        private XListView.VariableHeightCache _VariableHeightCache;

        /// <summary>
        /// Per-row cached layout; -1 in either field means that value must be recomputed.
        /// </summary>
        private struct CacheEntry
        {
            public int Y;
            public int Height;
            public static readonly CacheEntry Invalid = new CacheEntry { Y = -1, Height = -1 };
        }

        /// <summary>
        /// Lazily computed row positions for variable heights: rows are measured only up to the
        /// highest index asked for, and ItemEntriesValidY marks how far from the top entries are
        /// known to be current.
        /// </summary>
        private class VariableHeightCache
        {
            private readonly XListView ListView;
            public VariableHeightCache(XListView listView)
            {
                this.ListView = listView;
                this.ItemEntries = new List<CacheEntry>(listView.Items.Count);
                // Width available to row text: view width minus horizontal layout padding.
                this.Width = listView.Width - listView.LayoutPadding.Horizontal;

                for (int i = 0; i < listView.Items.Count; i++)
                    this.ItemEntries.Add(CacheEntry.Invalid);
            }

            private readonly List<CacheEntry> ItemEntries = new List<CacheEntry>();
            /// <summary>
            /// Entries below this index have up-to-date Y and Height; Update resumes from here.
            /// </summary>
            private int ItemEntriesValidY;

            private int _Width;
            public int Width
            {
                get { return this._Width; }
                set
                {
                    // Wrapped heights depend on width, so any real width change discards every
                    // entry and restarts measuring from the top.
                    if (this._Width != value)
                    {
                        this._Width = value;

                        for (int i = 0; i < ItemEntries.Count; i++)
                            this.ItemEntries[i] = CacheEntry.Invalid;

                        this.ItemEntriesValidY = 0;
                    }
                }
            }

            /// <summary>
            /// Mirrors a collection edit: overlapping rows are reset, the surplus is removed or
            /// inserted as unknown entries, and following rows keep their height but lose their Y.
            /// </summary>
            public void OnItemsUpdated(int index, int removed, int inserted)
            {
                if (removed == 0 && inserted == 0)
                    return;

                // The first min(removed, inserted) rows were replaced in place, so both their
                // values are discarded.
                for (int i = Math.Min(removed, inserted), ii = 0; ii < i; ii++)
                    this.ItemEntries[index + ii] = CacheEntry.Invalid;

                if (removed > inserted)
                    this.ItemEntries.RemoveRange(index + inserted, removed - inserted);

                else if (inserted > removed)
                    this.ItemEntries.InsertRange(index + removed, Enumerable.Repeat(CacheEntry.Invalid, inserted - removed));

                // Rows after the inserted block keep their measured height and only lose Y. E.g.
                // 10 valid entries, update (3, 1, 2): entry 3 reset, one unknown inserted at 4,
                // entries 5 to 10 get Y = -1, valid mark drops to 3.
                for (int i = index + inserted; i < Math.Min(this.ItemEntries.Count, this.ItemEntriesValidY + inserted - removed); i++)
                    this.ItemEntries[i] = new CacheEntry
                    {
                        Y = -1,
                        Height = this.ItemEntries[i].Height
                    };

                // Everything from index onward must be revisited before it can be trusted again.
                this.ItemEntriesValidY = Math.Min(index, this.ItemEntriesValidY);
            }

            /// <summary>
            /// Requires maxIndex &lt; ItemEntries.Count; each row's Y depends on the row above, so
            /// rows are filled in order from the valid mark.
            /// </summary>
            private void Update(int maxIndex)
            {
                for (int i = this.ItemEntriesValidY; i <= maxIndex; i++)
                {
                    CacheEntry entry = this.ItemEntries[i];
                    if (entry.Y < 0 || entry.Height < 0)
                    {
                        // Y is the previous row's bottom: row 0 at 0 with height 20 puts row 1 at
                        // Y 20.
                        if (entry.Y < 0)
                            entry.Y = i == 0 ? 0 : this.ItemEntries[i - 1].Y + this.ItemEntries[i - 1].Height;

                        // Only unknown heights are measured, so rows that merely shifted are not
                        // laid out again.
                        if (entry.Height < 0)
                            entry.Height = this.ListView.ItemHandler.GetItemHeight(
                                this.ListView.Items[i],
                                this.Width,
                                this.ListView.ItemHandler.FontAttributes);

                        this.ItemEntries[i] = entry;
                    }

                    // Moves the valid mark past each row as it completes, so a later call picks up
                    // where this one stopped.
                    this.ItemEntriesValidY = i + 1;
                }
            }

            /// <summary>
            /// Linear scan that measures rows as it goes and returns the first row whose bottom
            /// lies below y: heights 20 and 30 with y = 25 give 1. Negative y, or y past the last
            /// row, gives -1.
            /// </summary>
            public int GetIndexAtY(int y)
            {
                if (y < 0)
                    return -1;

                for (int i = 0; i < this.ItemEntries.Count; i++)
                {
                    this.Update(i);
                    if (this.ItemEntries[i].Y + this.ItemEntries[i].Height > y)
                        return i;
                }

                return -1;
            }

            public Rect32 GetItemVerticalBounds(int index)
            {
                if (index < 0 || index >= this.ListView.Items.Count)
                    return Rect32.Empty;

                this.Update(index);
                // Only Y and Height are filled; GetItemLocalBounds supplies X and Width.
                return new Rect32(0, this.ItemEntries[index].Y, 0, this.ItemEntries[index].Height);
            }
        }

        private int GetIndexAtY(int y)
        {
            // In fixed mode the row is y divided by the fixed height, truncated: height 18 and y
            // 40 give 2. The result can exceed the last index; callers range-check it.
            return
                this._VariableHeightCache == null ?
                    (int)(y / (float)this.ItemHandler.GetFixedItemHeight()) :
                    this._VariableHeightCache.GetIndexAtY(y);
        }

        private Rect32 GetItemVerticalBounds(int index)
        {
            // Fixed mode puts row n at n times the fixed height, e.g. row 3 at Y 54 with height
            // 18.
            return
                this._VariableHeightCache == null ?
                    new Rect32(0, index * this.ItemHandler.GetFixedItemHeight(), 0, this.ItemHandler.GetFixedItemHeight()) :
                    this._VariableHeightCache.GetItemVerticalBounds(index);
        }

        public void SetFontAttributesSource(IChannel<FontAttributes> source)
        {
            // Any earlier subscription is cancelled first, so only one source updates the font at
            // a time; passing null just cancels it.
            if (this.FontAttributesSource != null)
                this.FontAttributesSource.Cancel();

            if (source != null)
                this.FontAttributesSource =
                    this.WindowChannel().Where(w => w.IsShownChannel())
                        .SelectMany(w => source)
                        .SubscribeLatest(
                            opt =>
                            {
                                // An absent value falls back to default FontAttributes; since
                                // heights depend on the font, the cache is rebuilt and the view
                                // repainted and re-laid out.
                                this.ItemHandler.FontAttributes = opt.GetValueOrDefault(default(FontAttributes));
                                this.InvalidateVariableItemHeights();
                                this.RequestRepaint();
                                this.InvalidatePosition();
                            });
            else
                this.FontAttributesSource = null;
        }

        private ICancellable FontAttributesSource;

        #endregion

        #region Overflow

        public XTextOverflow Overflow
        {
            get
            {
                return this._Overflow;
            }
            set
            {
                if (this._Overflow != value)
                {
                    this._Overflow = value;
                    // Switching between Clip and wrapping decides whether the height cache exists,
                    // so it is rebuilt before listeners are told.
                    this.InvalidateVariableItemHeights();
                    this.OnOverflowChanged(EventArgs.Empty);
                }
            }
        }
        private XTextOverflow _Overflow;

        /// <summary>
        /// Key for this event in the view's Events handler list.
        /// </summary>
        private static readonly object OverflowChangedEvent = new object();
        public event EventHandler OverflowChanged
        {
            add { this.Events.AddHandler(XListView.OverflowChangedEvent, value); }
            remove { this.Events.RemoveHandler(XListView.OverflowChangedEvent, value); }
        }
        protected virtual void OnOverflowChanged(EventArgs e)
        {
            EventHandler eh = this.Events[XListView.OverflowChangedEvent] as EventHandler;
            if (eh != null)
                eh(this, e);
        }

        #endregion

        #region Geometry

        /// <summary>
        /// Returns -1 unless y falls on an existing row and x lies within 0..Width inclusive; used
        /// for plain hit testing, not for picking a selection.
        /// </summary>
        public int GetIndexAtPoint(Point32 localPoint)
        {
            int index = -1;
            int itemIndex = this.GetIndexAtY(localPoint.Y);

            if (itemIndex >= 0 && itemIndex < this.Items.Count &&
                localPoint.X >= 0 && localPoint.X <= this.Width)
                index = itemIndex;

            return index;
        }

        /// <summary>
        /// Maps a point to the row a click or drag should select: a point below the last row
        /// selects the last row, one above the top is clamped to row 0, and unselectable rows are
        /// skipped forward first. An empty list gives -1.
        /// </summary>
        public int GetSelectedIndexAtPoint(Point32 localPoint)
        {
            int index = -1;
            
            if (this.Items.Count > 0)
            {
                int y = this.GetIndexAtY(localPoint.Y);
                if (y < 0 && localPoint.Y >= 0)
                    y = this.Items.Count - 1;
                index =this.GetNearestSelectableIndex(Math.Max(Math.Min(y, this.Items.Count - 1), 0), true);
            }

            return index;
        }

        /// <summary>
        /// Searches the preferred direction first, starting at index itself, then the other. With
        /// A, unselectable B, C: index 1 gives 2 when preferring after and 0 otherwise. Gives -1
        /// when nothing is selectable.
        /// </summary>
        public int GetNearestSelectableIndex(int index, bool preferAfter)
        {
            foreach (Direction direction in new[]{preferAfter ? Direction.Positive : Direction.Negative, preferAfter ? Direction.Negative : Direction.Positive})
            {
                if (direction == Direction.Negative)
                {
                    // Out-of-range starting points are clamped into the list, so callers may pass
                    // -1 or Count.
                    for (int i = Math.Min(this.Items.Count - 1, index); i >= 0; i--)
                        if (this.ItemHandler.IsSelectable(this.Items[i]))
                            return i;
                }
                else
                {
                    for (int i = Math.Max(0, index); i < this.Items.Count; i++)
                        if (this.ItemHandler.IsSelectable(this.Items[i]))
                            return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// index must name an existing row; the vertical span comes from the cache or fixed height,
        /// and the horizontal span is the padded content area.
        /// </summary>
        public Rect32 GetItemLocalBounds(int index)
        {
            Require.InRange(index, 0, this.Items.Count - 1, "index");

            Rect32 localBounds = this.GetItemVerticalBounds(index);
            localBounds.X = this.LayoutPadding.Left;
            localBounds.Width = this.Width - this.LayoutPadding.Horizontal;

            return localBounds;
        }

        public override bool IsFocusable
        {
            get { return true; }
        }

        /// <summary>
        /// Fixed heights ignore width, so only variable mode reacts to resizing.
        /// </summary>
        protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
        {
            if (this._VariableHeightCache != null)
            {
                // The Width setter discards cached entries only when the value really changes.
                this._VariableHeightCache.Width = this.Width - this.LayoutPadding.Horizontal;
                if (this.Width != e.OldBounds.Width)
                    this.RequestRepaint();
            }

            base.OnOffsetBoundsChanged(e);
        }

        /// <summary>
        /// Wrapped rows need the final width before their heights are known, hence a second layout
        /// pass.
        /// </summary>
        protected override bool UseTwoPassLayout
        {
            get { return this.Overflow == XTextOverflow.WordWrap; }
        }

        /// <summary>
        /// Reports no width demand (0); the height is the bottom of the last row.
        /// </summary>
        public override Size32 GetCompressedSize(ILayoutSizeInput input)
        {
            if (this.UseTwoPassLayout)
            {
                LayoutBoundsRequest boundsRequest = input.GetBoundsRequest(this);
                // Once the first pass has set a width, rows are re-measured at the requested width
                // before measuring the total height.
                if (!boundsRequest.FirstChildState.IsEmpty)
                {
                    //size has changed, we must update item heights
                    if (boundsRequest.Bounds.Width != this.Width)
                        this._VariableHeightCache.Width = boundsRequest.Bounds.Width - this.LayoutPadding.Horizontal;

                    return new Size32(0, this.GetItemVerticalBounds(this.Items.Count - 1).Bottom);
                }
            }
            else if (!this.ItemHandler.UsesFixedItemHeight && this.Items.Count > 0)
            {
                // Variable heights without word wrap are summed through the cache.
                return new Size32(0, this._VariableHeightCache.GetItemVerticalBounds(this.Items.Count - 1).Bottom); 
            }

            // Fixed mode is count times row height, e.g. 4 rows of 18 give 72.
            return new Size32(0, this.Items.Count * this.ItemHandler.GetFixedItemHeight());
        }

        #endregion

        #region Navigation/Handling

        /// <summary>
        /// One scroll line is one fixed row height, even when rows vary in height.
        /// </summary>
        public override int VScrollLineChange
        {
            get { return this.ItemHandler.GetFixedItemHeight(); }
        }

        protected override void OnMouseDown(XMouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Ignored if an earlier handler consumed the press or the view is disabled; otherwise
            // it counts as a user change.
            if (!e.Handled && this.IsEnabled)
                this.SetSelectedIndex(this.GetSelectedIndexAtPoint(e.LocalLocation), true);
        }

        protected override void OnMouseMove(XMouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Dragging with the left button captured keeps selecting the row under the pointer.
            if (!e.Handled && this.MouseCaptureButton.IsLeftClick(this.MouseCaptureKeyModifiers) && this.IsEnabled)
                this.SetSelectedIndex(this.GetSelectedIndexAtPoint(e.LocalLocation), true);
        }

        /// <summary>
        /// Uses the same search as MoveUp, so the command is enabled exactly when MoveUp would
        /// select something.
        /// </summary>
        public bool CanMoveUp()
        {
            return
                this.GetNearestSelectableIndex(this.SelectedIndex - 1, false) >= 0 &&
                this.IsEnabled;
        }

        [Command]
        public bool MoveUp()
        {
            // With no selection the start is -2: the backward search finds nothing, and the
            // forward fallback selects the first selectable row.
            int newIndex = this.GetNearestSelectableIndex(this.SelectedIndex - 1, false);
            if (newIndex >= 0  && newIndex < this.Items.Count && this.IsEnabled)
            {
                this.SetSelectedIndex(newIndex, true);
                return true;
            }

            return false;
        }

        [Command]
        public bool MoveDown()
        {
            // With no selection this starts at 0 and selects the first selectable row.
            int newIndex = this.GetNearestSelectableIndex(this.SelectedIndex + 1, true);
            if (newIndex >= 0 && newIndex < this.Items.Count && this.IsEnabled)
            {
                this.SetSelectedIndex(newIndex, true);
                return true;
            }

            return false;
        }

        [Command]
        public bool PageUp()
        {
            // Targets the row one page above the selected row's top, snapped through
            // GetSelectedIndexAtPoint; nothing happens without a selection, and the command always
            // reports handled.
            if (this.SelectedItem != null && this.IsEnabled)
                this.SetSelectedIndex(this.GetSelectedIndexAtPoint(new Point32(
                    0,
                    this.GetItemLocalBounds(this.SelectedIndex).Y - this.GetPageHeight()
                    )), true);

            return true;
        }

        private int GetPageHeight()
        {
            // A page is the scroll viewport height when the parent is an XScrollView, and
            // otherwise the parent's height.
            return NullSafe.IfNotNull(
                this.ParentView as XScrollView,
                p => p.ScrollableViewport.Height,
                NullSafe.IfNotNull(this.ParentView, p => p.Height));
        }

        [Command]
        public bool PageDown()
        {
            // Same as PageUp, one page below the selected row's top.
            if (this.SelectedItem != null && this.IsEnabled)
                this.SetSelectedIndex(this.GetSelectedIndexAtPoint(new Point32(0,
                    this.GetItemLocalBounds(this.SelectedIndex).Y + this.GetPageHeight()
                    )), true);

            return true;
        }

        [Command]
        public bool MoveToBeginningOfDocument()
        {
            // The first selectable row, searching forward from 0.
            if (this.SelectedIndex != 0 && this.IsEnabled)
                this.SetSelectedIndex(this.GetNearestSelectableIndex(0, true), true);

            return true;
        }

        [Command]
        public bool MoveToEndOfDocument()
        {
            // The last selectable row, searching backward from the end.
            if (this.SelectedIndex != this.Items.Count - 1 && this.IsEnabled)
                this.SetSelectedIndex(this.GetNearestSelectableIndex(this.Items.Count - 1, false), true);

            return true;
        }

        [Command]
        public bool MoveToBeginningOfLine()
        {
            // A list has one item per line, so line start and end map to the document commands.
            return this.MoveToBeginningOfDocument();
        }

        [Command]
        public bool MoveToEndOfLine()
        {
            return this.MoveToEndOfDocument();
        }

        #endregion        
    }

    /// <summary>
    /// Supplies text, selectability, padding, font, measurement and drawing for rows; subclasses
    /// override the virtual members to customize rows.
    /// </summary>
    public class XListItemHandler
    {
        public XListItemHandler()
        {
            // Fixed heights by default, so a default handler with Clip overflow needs no height
            // cache.
            this.UsesFixedItemHeight = true;
        }

        public static readonly XListItemHandler Default = new XListItemHandler();

        /// <summary>
        /// Convert.ToString gives the row text; null items render as empty text.
        /// </summary>
        public virtual string GetText(object item)
        {
            return Convert.ToString(item);
        }

        /// <summary>
        /// Every row is selectable unless a subclass says otherwise.
        /// </summary>
        public virtual bool IsSelectable(object item)
        {
            return true;
        }

        public PaddingD ItemPadding
        {
            get;
            set;
        }

        public bool UsesFixedItemHeight
        {
            get;
            set;
        }

        private TextRendering.FontAttributes _FontAttributes;
        public TextRendering.FontAttributes FontAttributes
        {
            get
            {
                // The stored attributes are combined with the platform dialog font through the
                // type's | operator, so the getter never returns the stored value alone.
                return XPlatform.Current.DialogFont | this._FontAttributes;
            }
            set
            {
                this._FontAttributes = value;
            }
        }

        public virtual int GetFixedItemHeight()
        {
            // Font height rounded up plus vertical padding: 14.3 with padding 4 gives 15 + 4 = 19.
            return (int)(Math.Ceiling(this.FontAttributes.GetFontFace().Metrics.Height) + this.ItemPadding.Vertical);
        }

        public virtual int GetItemHeight(object item, int width, TextRendering.FontAttributes font)
        {
            using (TextRendering.TextLayout textLayout = TextRendering.TextRuntime.Default.CreateTextLayout())
            {
                textLayout.DefaultFontAttributes = font;
                // Text wraps within the width minus horizontal padding (200 minus 8 gives 192);
                // the 32767 height keeps height from limiting the layout.
                textLayout.LayoutSize = new Size32(width - (int)this.ItemPadding.Horizontal, 32767);
                textLayout.WordWrap = true;
                textLayout.ReplaceText(0, 0, this.GetText(item));
                // Rounds up after adding vertical padding, so the row never clips its last line.
                return (int)Math.Ceiling(textLayout.GetSize().Height + this.ItemPadding.Vertical);
            }
        }

        /// <summary>
        /// Empty by default; a non-empty map forces DrawItem onto the full text-layout path.
        /// </summary>
        public virtual TextRendering.AttributeMap GetAttributeMap(object item)
        {
            return TextRendering.AttributeMap.Empty;
        }

        public virtual void DrawItem(XDrawEventArgs e, int index, RectD itemBounds, TextRendering.FontAttributes font, TextRendering.TextEffects textEffects)
        {
            Require.NotNull(e, "e");

            XListView listView = e.Target as XListView;
            // Quietly draws nothing when the drawing target is not an XListView.
            if (listView == null)
                return;

            object item = listView.Items[index];
            string text = this.GetText(item);
            TextRendering.AttributeMap attributeMap = this.GetAttributeMap(item);

            RectD paddedItemBounds = itemBounds.DeflateCopy(this.ItemPadding);
            // Clipped text with no attributes is drawn directly, without building a layout.
            if (listView.Overflow == XTextOverflow.Clip && attributeMap == TextRendering.AttributeMap.Empty)
            {
                e.DrawText(text, font, paddedItemBounds.Location, textEffects);
            }
            else
            {
                using (TextRendering.TextLayout textLayout = TextRendering.TextRuntime.Default.CreateTextLayout())
                {
                    textLayout.ReplaceText(0, 0, text);
                    textLayout.LayoutSize = paddedItemBounds.Size.ToSize32();
                    textLayout.DefaultFontAttributes = font;
                    textLayout.DefaultTextEffects = textEffects;
                    // Wrapping follows the view's Overflow setting; the layout is sized to the
                    // padded row so text is confined to it.
                    textLayout.WordWrap = listView.Overflow == XTextOverflow.WordWrap;
                    textLayout.AttributeMap = attributeMap;

                    TextRendering.TextRuntime.Default.DrawTextLayout(e, e.ClipRegion,
                        TextRendering.DrawTextFlags.None, paddedItemBounds.Location, textLayout);
                }
            }
        }
    }

    /// <summary>
    /// Describes a contiguous edit at Index: RemoveCount old items replaced by InsertCount new
    /// ones, e.g. an indexer set reports (i, 1, 1).
    /// </summary>
    public class XListViewItemsUpdatedEventArgs : EventArgs
    {
        public XListViewItemsUpdatedEventArgs(int index, int removeCount, int insertCount)
        {
            this._Index = index;
            this._RemoveCount = removeCount;
            this._InsertCount = insertCount;
        }

        private readonly int _Index;
        public int Index
        {
            get { return this._Index; }
        }

        private readonly int _RemoveCount;
        public int RemoveCount { get { return this._RemoveCount; } }

        private readonly int _InsertCount;
        public int InsertCount { get { return this._InsertCount; } }
    }
}
