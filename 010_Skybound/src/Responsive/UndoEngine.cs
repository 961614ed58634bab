using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Responsive
{
    /// <summary>
    /// Describes a class that can record a series of changes made to objects and lists, as well as undo and redo these changes.
    /// </summary>
    public class UndoEngine
    {
        public UndoEngine()
        {
        }

        #region Version

        /// <summary>
        /// Gets the current version of the undo engine.
        /// </summary>
        /// <value>The number of actions that have been executed by the undo engine.  This is 0 if there are no actions that can be undone.</value>
        /// <remarks>
        /// Actions include <see cref="SetValue<S, T>"/>, <see cref="InsertItem"/>, <see cref="InsertItemRange"/>, <see cref="RemoveItem"/>, <see cref="RemoveItemRange"/>, <see cref="ReplaceItem"/>, <see cref="ReplaceItemRange"/>,
        /// and <see cref="MoveItemRange"/>.
        /// </remarks>
        public long Version
        {
            get
            {
                // Version reports the action just below the redo cursor, so after an undo it falls
                // back to the previous action's number; with a new action recorded after undoing
                // it can jump past numbers that were pruned.
                return CanUndo ? UndoableActions[NextRedoableAction - 1].Version : 0;
            }
        }

        /// <summary>
        /// Occurs when the value returned by the <see cref="Version"/> property changes.
        /// </summary>
        /// <remarks>
        /// Actions include <see cref="SetValue<S, T>"/>, <see cref="InsertItem"/>, <see cref="InsertItemRange"/>, <see cref="RemoveItem"/>, <see cref="RemoveItemRange"/>, <see cref="ReplaceItem"/>, <see cref="ReplaceItemRange"/>,
        /// and <see cref="MoveItemRange"/>.
        /// </remarks>
        public event EventHandler VersionChanged;

        /// <summary>
        /// Raises the <see cref="VersionChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains no event data.</param>
        protected virtual void OnVersionChanged(EventArgs e)
        {
            VersionChanged?.Invoke(this, e);
        }

        #endregion

        #region CanUndo

        /// <summary>
        /// Gets a value indicating whether the most recently completed action can be undone.
        /// </summary>
        public bool CanUndo
        {
            get
            {
                return NextRedoableAction > 0;
            }
        }

        /// <summary>
        /// Occurs when the value returned by the <see cref="CanUndo"/> property changes.
        /// </summary>
        public event EventHandler CanUndoChanged;

        /// <summary>
        /// Raises the <see cref="CanUndoChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains no event data.</param>
        protected virtual void OnCanUndoChanged(EventArgs e)
        {
            CanUndoChanged?.Invoke(this, e);
        }

        #endregion

        /// <summary>
        /// Undoes the last completed action, if any.
        /// </summary>
        /// <returns><c>true</c> if an action was undone; otherwise, <c>false</c>.</returns>
        public bool Undo()
        {
            if (CanUndo)
            {
                // Capture both flags before the cursor moves: undoing the only action (cursor 1 to
                // 0) flips CanUndo, and undoing while nothing was redoable flips CanRedo.
                var hadChanges = NextRedoableAction == 1;
                var hadRedos = !CanRedo;
                // The cursor is decremented first, so the action invoked is the one just below it;
                // the same action object is later invoked again by Redo, which relies on each
                // action swapping its own state.
                UndoableActions[--NextRedoableAction].Invoke();
                // ^^ Take note: the action is called BEFORE the event fires.
                OnVersionChanged(EventArgs.Empty);
                if (hadChanges)
                    OnCanUndoChanged(EventArgs.Empty);
                if (hadRedos)
                    OnCanRedoChanged(EventArgs.Empty);
                return true;
            }
            return false;
        }

        #region CanRedo

        /// <summary>
        /// Gets a value indicating whether the last undone action can be redone.
        /// </summary>
        public bool CanRedo
        {
            get
            {
                return NextRedoableAction < UndoableActions.Count;
            }
        }

        /// <summary>
        /// Occurs when the value returned by the <see cref="CanRedo"/> property changes.
        /// </summary>
        public event EventHandler CanRedoChanged;

        /// <summary>
        /// Raises the <see cref="CanRedoChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains no event data.</param>
        protected virtual void OnCanRedoChanged(EventArgs e)
        {
            CanRedoChanged?.Invoke(this, e);
        }

        #endregion

        /// <summary>
        /// Redoes the last undone action, if any.
        /// </summary>
        /// <returns><c>true</c> if an action was redone; otherwise, <c>false</c>.</returns>
        public bool Redo()
        {
            if (CanRedo)
            {
                var hadUndos = !CanUndo;
                // Redoing the last remaining action (cursor at Count - 1) is the only case where
                // CanRedo turns false.
                var hadChanges = (NextRedoableAction == (UndoableActions.Count - 1));
                // Invoke then advance, the mirror of Undo; calling Invoke a second time on the
                // same action reapplies the change because actions toggle.
                UndoableActions[NextRedoableAction++].Invoke();
                OnVersionChanged(EventArgs.Empty);
                if (hadChanges)
                    OnCanRedoChanged(EventArgs.Empty);
                if (hadUndos)
                    OnCanUndoChanged(EventArgs.Empty);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes all actions that exist for redoing.
        /// </summary>
        public void Prune()
        {
            // Every new action calls this first, so recording after an undo discards the redo
            // history; CanRedoChanged is raised only if something was actually removed.
            bool hadChanges = UndoableActions.Count > NextRedoableAction;
            while (UndoableActions.Count > NextRedoableAction)
                UndoableActions.RemoveAt(UndoableActions.Count - 1);
            if (hadChanges)
                OnCanRedoChanged(EventArgs.Empty);
        }

        #region Transaction

        /// <summary>
        /// Wraps every action recorded between construction and Dispose into one CompositeIAction
        /// so they undo and redo as a single step.
        /// </summary>
        private class DisposableTransaction : IDisposable
        {

            private readonly UndoEngine Engine;
            private readonly Action OnEnter, OnLeave, OnUndoComplete, OnRedoComplete;
            private readonly int FirstAction;

            public DisposableTransaction(UndoEngine engine, Action onEnter, Action onLeave, Action onUndoComplete, Action onRedoComplete)
            {
                Engine = engine;
                OnEnter = onEnter;
                OnLeave = onLeave;
                OnUndoComplete = onUndoComplete;
                OnRedoComplete = onRedoComplete;
                // Remember the cursor at entry; everything past it on Dispose was recorded inside
                // the transaction. Nested or interleaved undos inside the transaction can make the
                // count zero or negative.
                FirstAction = Engine.NextRedoableAction;
            }

            public void Dispose()
            {
                var numberOfActions = Engine.NextRedoableAction - FirstAction;
                if (numberOfActions > 0)
                {
                    // We are committing the transaction, and there were uncommitted actions added since the transaction has begin.
                    var actions = new IAction[numberOfActions];  // All uncommitted actions which we're going to wrap with the transaction action.
                    var isUndo = true;
                    // The sub-actions are copied before the list range is removed, so the
                    // composite owns them alone afterwards.
                    Engine.UndoableActions.CopyTo(FirstAction, actions, 0, actions.Length);  // Make a copy of all the uncommitted actions.
                    var action = new CompositeIAction((self) =>
                    {
                        // The composite runs the same array both ways and reverses it in place on
                        // every invocation: first call (undo) runs the sub-actions last to first,
                        // next call (redo) first to last. For actions A, B, C recorded in that
                        // order, undo runs C, B, A and redo then runs A, B, C.
                        Array.Reverse(actions);  // When undoing the composite, reverse the data for the queued sub-actions.
                        OnEnter?.Invoke();
                        foreach (var queuedAction in self.Actions)
                            queuedAction.Invoke();
                        self.OnLeave?.Invoke();
                        // isUndo starts true because the first invocation after commit is always
                        // an undo; it flips after each call to track direction.
                        if (isUndo)
                            OnUndoComplete?.Invoke();
                        else
                            self.OnRedoComplete?.Invoke();
                        isUndo = !isUndo;
                        Engine.OnTransactionCompleted(EventArgs.Empty);
                    }, actions, ++Engine.NextVersion) { OnRedoComplete = OnRedoComplete, OnLeave = OnLeave };
                    Engine.UndoableActions.RemoveRange(FirstAction, numberOfActions);  // Remove all sub-actions, and we'll just add a composite action in their place.
                    Engine.UndoableActions.Insert(FirstAction, action);  // Wrap the sub-actions in a composite action.
                    // The cursor points just past the composite, which now sits where the first
                    // sub-action was; any undone entries after it stay redoable after the
                    // composite.
                    Engine.NextRedoableAction = FirstAction + 1;  // Set the next redoable action to the composite action.
                }
                else if (Engine.NextRedoableAction > 0 && Engine.UndoableActions.Count >= Engine.NextRedoableAction)
                {
                    // All the actions within the transaction were redo previously triggers that have been reversed.
                    // We'll mark the redo as having completed - AFTER the undo of each action.
                    if (Engine.UndoableActions[Engine.NextRedoableAction - 1] is CompositeIAction prevAction)
                    {
                        // No new actions were recorded, so the callbacks are attached to the
                        // composite already at the head of the undo stack so later invocations use
                        // these instead.
                        prevAction.OnRedoComplete = OnRedoComplete;
                        prevAction.OnLeave = OnLeave;
                    }
                }

                // The leave and redo-complete callbacks run on every commit, including an empty
                // one.
                OnLeave?.Invoke();
                OnRedoComplete?.Invoke();
                Engine.OnTransactionCompleted(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Creates a transaction that causes all actions to be wrapped inside of another action called a transaction action.
        /// </summary>
        public IDisposable EnterTransaction(Action onEnter, Action onLeave, Action onUndoComplete, Action onRedoComplete)
        {
            // The transaction snapshots the cursor before onEnter runs, so actions recorded by
            // onEnter itself are included in the composite.
            var result = new DisposableTransaction(this, onEnter, onLeave, onUndoComplete, onRedoComplete);
            onEnter?.Invoke();
            return result;
        }

        /// <summary>
        /// Occurs when a transaction created by a call to <see cref="EnterTransaction(Action, Action, Action, Action)"/> has been committed
        /// and any uncommited actions have been wrapped into a single undo/redo action.
        /// </summary>
        public event EventHandler TransactionCompleted;

        /// <summary>
        /// Raises the <see cref="TransactionCompleted"/> event.
        /// </summary>
        protected virtual void OnTransactionCompleted(EventArgs e)
        {
            TransactionCompleted?.Invoke(this, e);
        }

        #endregion

        /// <summary>
        /// Sets a property of an object.
        /// </summary>
        /// <typeparam name="S">The type of object whose property is changing.</typeparam>
        /// <typeparam name="T">The type of the property that is changing.</typeparam>
        /// <param name="source">The object whose property is changing.</param>
        /// <param name="propertyName">The name of the property that is changing.</param>
        /// <param name="value">The new value of the property.</param>
        /// <param name="getValue">A method that returns the current value of the property.</param>
        /// <param name="setValue">A method that sets the value of the property.</param>
        /// <remarks>
        /// All prerequisites for successfully undo or redoing the operation must be completed prior to any call to this method. 
        /// Otherwise potentially unrecoverable errors may occur.
        /// </remarks>
        public T SetValue<S, T>(S source, string propertyName, T value, Func<S, T> getValue, Action<S, T> setValue)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (propertyName == null)
                throw new ArgumentNullException(nameof(propertyName));
            if (getValue == null)
                throw new ArgumentNullException(nameof(getValue));
            if (setValue == null)
                throw new ArgumentNullException(nameof(setValue));

            // Pruning happens before merging, so a merge can only target the action directly below
            // the cursor.
            Prune();

            var isAddingAction = true;
            CompositeIAction compositeAction;
            var addedChanges = false;
            // Determine whether we're adding a new action to the head of the undo stack or replacing the last one.
            if (NextRedoableAction > 0 && UndoableActions.Count >= NextRedoableAction)
            {
                // There is an existing action at the head of the undo stack.
                if (UndoableActions[NextRedoableAction - 1] is CompositeIAction && (compositeAction = (CompositeIAction)UndoableActions[NextRedoableAction - 1]).Actions.Count > 0)
                {
                    // It's a composite action that contains some actions.
                    if (compositeAction.Actions[compositeAction.Actions.Count - 1] is SetValueAction<S, T> && !((SetValueAction<S, T>)compositeAction.Actions[compositeAction.Actions.Count - 1]).IsMergingPrevented)
                    {
                        // Check if the last action in the composite action is a SetValueAction<S, T>.  If so, we're going to attempt merging with that.
                        var changePropertyAction = (SetValueAction<S, T>)compositeAction.Actions[compositeAction.Actions.Count - 1];
                        // Reference comparison on the source, with the cast to object so
                        // value-type or overloaded equality is not used; property names are
                        // compared ordinally.
                        if ((object)changePropertyAction.Source == (object)source && changePropertyAction.PropertyName == propertyName)
                        {
                            // The last action in the composite action is a SetValueAction<S, T> that changes the same property of the same object, so replace its NewValue property instead.
                            changePropertyAction.SetCurrentValue(value);
                            isAddingAction = false;
                        }
                    }
                }
            }

            // If we weren't able to replace the last one, add a new one.
            if (isAddingAction)
            {
                // The action reads the old value in its constructor, so it has to be created
                // before setValue runs below.
                UndoableActions.Add(new SetValueAction<S, T>(source, propertyName, value, getValue, setValue, ++NextVersion));
                // CanUndo changes only when the first action is recorded onto an empty undo stack.
                addedChanges = NextRedoableAction == 0;
                NextRedoableAction++;
            }

            // Make the change.
            setValue(source, value);
            if (isAddingAction)
                OnVersionChanged(EventArgs.Empty);
            if (addedChanges)
                OnCanUndoChanged(EventArgs.Empty);

            return value;
        }

        #region Lists
        /// <summary>
        /// Records the insertion of an item in a list.
        /// </summary>
        /// <typeparam name="T">The type of item contained in the list.</typeparam>
        /// <param name="list">The modified list.</param>
        /// <param name="index">The index at which the item is being inserted.</param>
        /// <param name="item">The item to insert.</param>
        public void InsertItem<T>(IList<T> list, int index, T item)
        {
            ReplaceRangeCore(list, index, 0, new[] { item });
        }

        /// <summary>
        /// Records the removal of an item from a list.
        /// </summary>
        /// <typeparam name="T">The type of item contained in the list.</typeparam>
        /// <param name="list">The modified list.</param>
        /// <param name="index">The index from which the item is removed.</param>
        public void RemoveItem<T>(IList<T> list, int index)
        {
            ReplaceRangeCore<T>(list, index, 1, new T[0]);
        }

        /// <summary>
        /// Records the replacement of an item in a list.
        /// </summary>
        /// <typeparam name="T">The type of item contained in the list.</typeparam>
        /// <param name="list">The modified list.</param>
        /// <param name="index">The index at which the item is being replaced.</param>
        /// <param name="item">The new item to insert.</param>
        public void ReplaceItem<T>(IList<T> list, int index, T item)
        {
            ReplaceRangeCore<T>(list, index, 1, new[] { item });
        }

        /// <summary>
        /// Records the insertion of a range of items in a list.
        /// </summary>
        /// <typeparam name="T">The type of item contained in the list.</typeparam>
        /// <param name="list">The modified list.</param>
        /// <param name="index">The starting index at which the items are being inserted.</param>
        /// <param name="items">The items being inserted in the list.</param>
        /// <remarks>
        /// This method populates an array with every item in <paramref name="items"/> before making any modifications to the <see cref="UndoEngine"/>
        /// or the list.
        /// </remarks>
        public void InsertItemRange<T>(IList<T> list, int index, IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));
            ReplaceRangeCore(list, index, 0, items.ToArray());
        }

        /// <summary>
        /// Records the removal of a range of items from a list.
        /// </summary>
        /// <typeparam name="T">The type of item contained in the list.</typeparam>
        /// <param name="list">The modified list.</param>
        /// <param name="index">The starting index at which the items are being removed.</param>
        /// <param name="count">The number of items to remove</param>
        public void RemoveItemRange<T>(IList<T> list, int index, int count)
        {
            // A null items array is treated as nothing to insert.
            ReplaceRangeCore(list, index, count, null);
        }

        /// <summary>
        /// Records the replacement of a range of items in a list.
        /// </summary>
        /// <typeparam name="T">The type of item contained in the list.</typeparam>
        /// <param name="list">The modified list.</param>
        /// <param name="index">The starting index at which the items are being replaced.</param>
        /// <param name="count">The number of items to remove.</param>
        /// <param name="items">The items being inserted in the list.</param>
        /// <remarks>
        /// This method populates an array with every item in <paramref name="items"/> before making any modifications to the <see cref="UndoEngine"/>
        /// or the list.
        /// </remarks>
        public void ReplaceItemRange<T>(IList<T> list, int index, int count, IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));
            ReplaceRangeCore(list, index, count, items.ToArray());
        }

        /// <summary>
        /// Records the removal of all items from a list.
        /// </summary>
        /// <typeparam name="T">The type of item contained in the list.</typeparam>
        /// <param name="list">The modified list.</param>
        public void ClearItems<T>(IList<T> list)
        {
            // A null list passes a count of 0 here so that ReplaceRangeCore raises the
            // ArgumentNullException.
            ReplaceRangeCore(list, 0, list == null ? 0 : list.Count, null);
        }

        private void ReplaceRangeCore<T>(IList<T> list, int index, int count, T[] items)
        {
            if (list == null)
                throw new ArgumentNullException(nameof(list));
            // index may equal list.Count so insertion at the end is allowed; index + count must
            // also stay within the list.
            if (index < 0 || index > list.Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            if (count < 0 || index + count > list.Count)
                throw new ArgumentOutOfRangeException(nameof(count));
            // A change that removes nothing and inserts nothing is not recorded, and does not
            // prune the redo stack.
            if (count == 0 && (items == null || items.Length == 0))
                return;
            Prune();
            AddAndInvokeUndoableAction(new UndoListReplaceAction<T>(list, index, count, items, ++NextVersion));
        }

        /// <summary>
        /// One class serves insert, remove and replace: each Invoke swaps what is removed with what
        /// is inserted, so the same object alternately applies and reverts the change.
        /// </summary>
        private class UndoListReplaceAction<T> : IAction
        {
            private static readonly T[] EmptyArray = new T[0];
            private readonly IList<T> List;
            private readonly int Index;
            private int RemoveCount;
            private T[] ItemsToInsert;

            public UndoListReplaceAction(IList<T> list, int index, int removeCount, T[] itemsToInsert, long version)
            {
                List = list;
                Index = index;
                RemoveCount = removeCount;
                ItemsToInsert = itemsToInsert ?? EmptyArray;
                _Version = version;
            }

            public void Invoke()
            {
                // Collect all items that are about to be removed from the list.
                T[] removedItems;
                if (RemoveCount > 0)
                {
                    // The items about to be removed are copied out first so the next Invoke can
                    // put them back.
                    removedItems = new T[RemoveCount];
                    for (var i = 0; i < RemoveCount; i++)
                        removedItems[i] = List[Index + i];
                }
                else
                {
                    removedItems = EmptyArray;
                }

                int removeCount = RemoveCount;
                var itemsToInsert = ItemsToInsert;
                // After the swap the next call removes exactly the items just inserted. For a
                // replace of 2 items by 3 at index 5, the next Invoke removes 3 at index 5 and
                // reinserts the original 2.
                RemoveCount = itemsToInsert.Length;
                ItemsToInsert = removedItems;
                List.ReplaceRange(Index, removeCount, itemsToInsert);
            }

            private readonly long _Version;
            public long Version
            {
                get
                {
                    return _Version;
                }
            }
        }

        /// <summary>
        /// Records the movement of a range of items in a list.
        /// </summary>
        /// <typeparam name="T">The type of item contained in the list.</typeparam>
        /// <param name="list">The modified list.</param>
        /// <param name="index">The starting index of the range of items being moved.</param>
        /// <param name="count">The number of items being moved.</param>
        /// <param name="newIndex">The index of the new location of the first item in the range being moved.</param>
        public void MoveItemRange<T>(IList<T> list, int index, int count, int newIndex)
        {
            if (list == null)
                throw new ArgumentNullException(nameof(list));
            if (index < 0 || index > list.Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            if (count < 0 || index + count > list.Count)
                throw new ArgumentOutOfRangeException(nameof(count));
            // newIndex is the final position of the first moved item, so it can be at most Count -
            // count; with 10 items and a range of 3, newIndex ranges 0 to 7.
            if (newIndex < 0 || newIndex > list.Count - count)
                throw new ArgumentOutOfRangeException(nameof(newIndex));
            if (count == 0)
                return;
            Prune();
            AddAndInvokeUndoableAction(new UndoListMoveAction<T>(list, index, count, newIndex, ++NextVersion));
        }

        private class UndoListMoveAction<T> : IAction
        {
            private readonly IList<T> List;
            private int Index;
            private readonly int Count;
            private int NewIndex;

            public UndoListMoveAction(IList<T> list, int index, int count, int newIndex, long version)
            {
                List = list;
                Index = index;
                Count = count;
                NewIndex = newIndex;
                _Version = version;
            }

            public void Invoke()
            {
                var index = Index;
                var newIndex = NewIndex;
                // Swapping the two indices makes the next Invoke move the range back: moving 3
                // items from 2 to 6, then from 6 to 2.
                Index = newIndex;
                NewIndex = index;
                List.MoveRange(index, Count, newIndex);
            }

            private readonly long _Version;
            public long Version
            {
                get
                {
                    return _Version;
                }
            }
        }
        #endregion

        private class AnonymousIAction : IAction
        {
            private readonly Action _Action;
            public AnonymousIAction(Action action, long version)
            {
                _Action = action;
                _Version = version;
            }
            public void Invoke()
            {
                _Action();
            }

            private readonly long _Version;
            public long Version
            {
                get
                {
                    return _Version;
                }
            }
        }

        private class CompositeIAction : IAction
        {
            public CompositeIAction(Action<CompositeIAction> action, IReadOnlyList<IAction> actions, long version)
            {
                _Action = action;
                Actions = actions;
                _Version = version;
            }
            public void Invoke()
            {
                _Action(this);
            }

            private readonly long _Version;
            public long Version
            {
                get
                {
                    return _Version;
                }
            }

            public IReadOnlyList<IAction> Actions { get; private set; }
            public Action OnRedoComplete { get; set; }
            public Action OnLeave { get; set; }
            private readonly Action<CompositeIAction> _Action;
        }

        private class SetValueAction<TSource, TProperty> : IMergeableAction
        {
            public SetValueAction(TSource source, string propertyName, TProperty initialValue, Func<TSource, TProperty> getValue, Action<TSource, TProperty> setValue, long version)
            {
                Source = source;
                PropertyName = propertyName;
                GetValue = getValue;
                SetValue = setValue;
                CurrentValue = initialValue;
                // The old value is read from the object at construction, before the new value is
                // applied, and is what the first undo restores.
                OldValue = GetValue(Source);
                Version = version;
            }

            private readonly Func<TSource, TProperty> GetValue;
            private readonly Action<TSource, TProperty> SetValue;

            public TSource Source { get; private set; }
            public string PropertyName { get; private set; }
            private TProperty CurrentValue, OldValue;

            public void Invoke()
            {
                // Each Invoke writes the stored old value and then swaps the two, so the first
                // call undoes and the next call redoes.
                SetValue(Source, OldValue);
                // Swap the old and new value so that undoing twice effectively redoes.
                var temp = OldValue;
                OldValue = CurrentValue;
                CurrentValue = temp;
            }

            public long Version { get; private set; }

            public void SetCurrentValue(TProperty value)
            {
                CurrentValue = value;
            }

            public void PreventMerging()
            {
                IsMergingPrevented = true;
            }

            public bool IsMergingPrevented { get; private set; }
        }

        private interface IAction
        {
            void Invoke();
            long Version { get; }
        }

        private interface IMergeableAction : IAction
        {
            void PreventMerging();
            bool IsMergingPrevented { get; }
        }

        #region Code to Avoid

        private void AddAndInvokeUndoableAction(IAction action)
        {
            // Unlike SetValue, this records and applies the action without any merging and always
            // raises VersionChanged.
            UndoableActions.Add(action);
            bool addedChanges = NextRedoableAction == 0;
            NextRedoableAction++;
            // Make the change.
            action.Invoke();
            OnVersionChanged(EventArgs.Empty);
            if (addedChanges)
                OnCanUndoChanged(EventArgs.Empty);
        }

        private long NextVersion;
        private int NextRedoableAction = 0;
        private List<IAction> UndoableActions = new List<IAction>();

        #endregion

        /// <summary>
        /// Applies changes to the last made change so that any subsequent change to the same property won't get merged together into a single undo/redo operation.
        /// </summary>
        public void PreventUndoMerging()
        {
            // Only the last sub-action of the composite at the head is marked; this is the one
            // SetValue would try to merge into.
            if (NextRedoableAction > 0 && UndoableActions.Count >= NextRedoableAction && UndoableActions[NextRedoableAction - 1] is CompositeIAction && ((CompositeIAction)UndoableActions[NextRedoableAction - 1]).Actions.Count > 0)
            {
                var compositeAction = (CompositeIAction)UndoableActions[NextRedoableAction - 1];
                if (compositeAction.Actions[compositeAction.Actions.Count - 1] is IMergeableAction)
                {
                    ((IMergeableAction)compositeAction.Actions[compositeAction.Actions.Count - 1]).PreventMerging();
                }
            }
        }
    }
}
