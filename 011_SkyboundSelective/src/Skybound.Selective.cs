/*
 * Holds an ordered list edited by item or by range, checking items against an optional validator.
 * Once a selector with an output enumerator exists, every change is described as insert, remove,
 * replace or reorder revisions that are enqueued and flushed to it. Most edits validate before
 * touching the list; ApplyRevisionsFromEnumerator instead stops at the first failing item and
 * keeps what it already applied. ValueChannel publishes one optional value and skips updates equal
 * to the current one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;


namespace Skybound.Selective
{
	public class SelectableCollection<T> : IList<T>, ISelectableBuffer<T>, IReadOnlyList<T>, ISelectableBufferCollection<T>
	{
		public SelectableCollection()
		{
		}

		public SelectableCollection(IEnumerable<T> collection)
		{
			AddRange(collection);
		}

		public SelectableCollection(Func<T, bool> itemValidator)
		{
			this.ItemValidator = itemValidator;
		}

		/// <summary>
		/// The selector is created on the first call and reused afterwards; until then
		/// OutputEnumerator is null and edits publish nothing.
		/// </summary>
		public ISelector<T> GetSelector()
		{
			return this._Selector ?? (this._Selector = new SelectableBufferSelector<T>(this));
		}

		void ISelectableBufferCollection<T>.OnLastUnsubscribed()
		{
			this.OnLastUnsubscribed();
		}

		protected virtual void OnLastUnsubscribed()
		{
		}

		private RevisionEnumerator<T> OutputEnumerator
		{
			[DebuggerStepThrough]
			get
			{
				if (this._Selector != null)
					return this._Selector.OutputEnumerator;
				return null;
			}
		}

		protected virtual void EnsureNotReadOnly()
		{
		}

		public bool IsSubscribed
		{
			get
			{
				return this.OutputEnumerator != null;
			}
		}

		/// <summary>
		/// The validator runs before the list changes, so a rejected item leaves the collection
		/// untouched; the revision is flushed at once rather than batched.
		/// </summary>
		public void Insert(int index, T item)
		{
			this.EnsureNotReadOnly();
			if (this.ItemValidator != null && !this.ItemValidator(item))
				throw new InvalidOperationException();
			this.Items.Insert(index, item);
			if (this.OutputEnumerator == null)
				return;
			this.OutputEnumerator.Enqueue(Revision.CreateInsert<T>(index, item));
			this.OutputEnumerator.Flush();
		}

		public void RemoveAt(int index)
		{
			this.EnsureNotReadOnly();
			T removedItem = this[index];
			this.Items.RemoveAt(index);
			if (this.OutputEnumerator == null)
				return;
			this.OutputEnumerator.Enqueue(Revision.CreateRemove<T>(index, removedItem));
			this.OutputEnumerator.Flush();
		}

		public T this[int index]
		{
			get
			{
				return this.Items[index];
			}
			// Reading the old item first also throws for a bad index before the validator runs;
			// CreateReplace yields a sequence of revisions, not one.
			set
			{
				this.EnsureNotReadOnly();
				T oldItem = this[index];
				if (this.ItemValidator != null && !this.ItemValidator(value))
					throw new InvalidOperationException();
				this.Items[index] = value;
				if (this.OutputEnumerator == null)
					return;
				this.OutputEnumerator.EnqueueRange((IEnumerable<Revision<T>>)Revision.CreateReplace<T>(index, oldItem, value));
				this.OutputEnumerator.Flush();
			}
		}

		public void AddRange(IEnumerable<T> collection)
		{
			this.ReplaceRange(this.Count, 0, collection);
		}

		public void InsertRange(int index, IEnumerable<T> collection)
		{
			this.ReplaceRange(index, 0, collection);
		}

		public void RemoveRange(int index, int count)
		{
			this.ReplaceRange(index, count, (IEnumerable<T>)SelectableCollection<T>.EmptyArray);
		}

		/// <summary>
		/// Overwrites the first count items from index, inserts any extra new items after them, and
		/// removes positions left unfilled. For [a,b,c,d] with index 1, count 2 and [x], b becomes
		/// x, position ends at 2 and c is removed, giving [a,x,d].
		/// </summary>
		public void ReplaceRange(int index, int count, IEnumerable<T> collection)
		{
			this.EnsureNotReadOnly();
			if (collection == null)
				throw new ArgumentNullException("collection");
			if (index < 0 || index > this.Count)
				throw new ArgumentOutOfRangeException("index");
			if (count < 0 || index + count > this.Count)
				throw new ArgumentOutOfRangeException("count");
			// Revisions are collected when someone is listening, or when a validator needs the
			// list left alone until every item has passed.
			List<Revision<T>> revisions = this.OutputEnumerator != null || this.ItemValidator != null ? new List<Revision<T>>() : (List<Revision<T>>)null;
			int position = index;
			foreach (T item in collection)
			{
				if (this.ItemValidator != null && !this.ItemValidator(item))
					throw new InvalidOperationException();
				if (revisions != null)
				{
					// Replace revisions read this[position] before any write, so they carry the
					// old item.
					if (position < index + count)
						revisions.AddRange((IEnumerable<Revision<T>>)Revision.CreateReplace<T>(position, this[position], item));
					else
						revisions.Add(Revision.CreateInsert<T>(position, item));
				}
				// With a validator the edit is deferred to the loop below, so a rejected item
				// throws before anything changes.
				if (this.ItemValidator == null)
				{
					if (position < index + count)
						this.Items[position] = item;
					else
						this.Items.Insert(position, item);
				}
				++position;
			}
			// Inserts are replayed directly; a replace is a pair of entries whose second carries
			// the new item, hence the extra ++i.
			if (this.ItemValidator != null)
			{
				int i = 0;
				while (i < revisions.Count)
				{
					Revision<T> revision = revisions[i];
					if (revision.Operation == RevisionOperation.Insert)
						this.Items.Insert(revisions[i].Index, revision.Item);
					else
						this.Items[revisions[i].Index] = revisions[++i].Item;
					++i;
				}
			}
			// Leftover positions are removed from the highest index down so lower indices stay
			// valid while each removal is recorded.
			for (int removeIndex = index + count - 1; removeIndex >= position; --removeIndex)
			{
				if (revisions != null)
					revisions.Add(Revision.CreateRemove<T>(removeIndex, this[removeIndex]));
				this.Items.RemoveAt(removeIndex);
			}
			if (revisions == null || this.OutputEnumerator == null)
				return;
			this.OutputEnumerator.EnqueueRange((IEnumerable<Revision<T>>)revisions);
			this.OutputEnumerator.Flush();
		}

		/// <summary>
		/// Both the source range and the range starting at newIndex must fit inside the current
		/// count.
		/// </summary>
		public void ReorderRange(int oldIndex, int newIndex, int count)
		{
			this.EnsureNotReadOnly();
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");
			if (oldIndex < 0 || oldIndex + count > this.Count)
				throw new ArgumentOutOfRangeException("oldIndex");
			if (newIndex < 0 || newIndex + count > this.Count)
				throw new ArgumentOutOfRangeException("newIndex");
			if (count == 0 || oldIndex == newIndex)
				return;
			if (count == 1)
			{
				T item = this[oldIndex];
				this.Items.RemoveAt(oldIndex);
				this.Items.Insert(newIndex, item);
				if (this.OutputEnumerator == null)
					return;
				this.OutputEnumerator.EnqueueRange(Revision.CreateReorder<T>(oldIndex, newIndex, item));
				this.OutputEnumerator.Flush();
			}
			else
			{
				List<T> range = this.Items.GetRange(oldIndex, count);
				this.Items.RemoveRange(oldIndex, count);
				this.Items.InsertRange(newIndex, (IEnumerable<T>)range);
				if (this.OutputEnumerator == null)
					return;
				// Each moved item gets its own reorder revision, with its target index offset by
				// its place in the range.
				this.OutputEnumerator.EnqueueRange(range.SelectMany<T, Revision<T>>((Func<T, int, IEnumerable<Revision<T>>>)((r, i) => Revision.CreateReorder<T>(oldIndex < newIndex ? oldIndex : oldIndex + i, newIndex + i, r))));
				this.OutputEnumerator.Flush();
			}
		}

		public void Clear()
		{
			this.EnsureNotReadOnly();
			// Removals run from the last index to the first so each index is still valid when
			// applied in order; for three items they are 2, 1, 0.
			Revision<T>[] revisionArray = (Revision<T>[])null;
			if (this.OutputEnumerator != null)
			{
				int count = this.Count;
				revisionArray = new Revision<T>[count];
				for (int index = 0; index < count; ++index)
					revisionArray[index] = Revision.CreateRemove<T>(count - index - 1, this[count - index - 1]);
			}
			this.Items.Clear();
			if (revisionArray == null || this.OutputEnumerator == null)
				return;
			this.OutputEnumerator.EnqueueRange((IEnumerable<Revision<T>>)revisionArray);
			this.OutputEnumerator.Flush();
		}

		/// <summary>
		/// The first pass checks each index against a running expected count and validates inserted
		/// items without touching the list, so any failure throws before a change. Items removed
		/// earlier in the batch skip validation when reinserted, since they were already in the
		/// collection.
		/// </summary>
		public void ApplyRevisions(IReadOnlyList<Revision<T>> revisions)
		{
			this.EnsureNotReadOnly();
			if (revisions == null)
				throw new ArgumentNullException("revisions");
			if (revisions.Count == 0)
				return;
			HashSet<T> removedItems = (HashSet<T>)null;
			int expectedCount = this.Count;
			foreach (Revision<T> revision in (IEnumerable<Revision<T>>)revisions)
			{
				if (revision.Operation == RevisionOperation.Insert)
				{
					if (revision.Index < 0 || revision.Index > expectedCount)
						throw new ArgumentOutOfRangeException("revision");
					if (this.ItemValidator != null && (removedItems == null || !removedItems.Contains(revision.Item)))
					{
						if (!this.ItemValidator(revision.Item))
							throw new InvalidOperationException();
					}
					++expectedCount;
				}
				else if (revision.Operation == RevisionOperation.Remove)
				{
					if (revision.Index < 0 || revision.Index >= expectedCount)
						throw new ArgumentOutOfRangeException("revision");
					if (removedItems == null)
						removedItems = new HashSet<T>();
					removedItems.Add(revision.Item);
					--expectedCount;
				}
			}
			for (int index = 0; index < revisions.Count; ++index)
			{
				Revision<T> revision = revisions[index];
				if (revision.Operation == RevisionOperation.Insert)
					this.Items.Insert(revision.Index, revision.Item);
				else if (index < revisions.Count - 1 && revisions[index + 1].Operation == RevisionOperation.Insert && revisions[index + 1].Index == revision.Index)
					this.Items[revision.Index] = revisions[++index].Item;
				else
					this.Items.RemoveAt(revision.Index);
			}
			if (this.OutputEnumerator == null)
				return;
			this.OutputEnumerator.EnqueueRange(revisions);
			this.OutputEnumerator.Flush();
		}

		public void ApplyRevisions(Action<RevisionProxy<T>> usingProxy)
		{
			if (usingProxy == null)
				throw new ArgumentNullException("usingProxy");
			// The callback works on a proxy over this collection; the revisions the proxy returns
			// afterwards are applied as one batch.
			RevisionProxy<T> revisionProxy = RevisionProxy.CreateRevisionProxy<T>(this);
			usingProxy(revisionProxy);
			this.ApplyRevisions(revisionProxy.GetRevisions());
		}

		/// <summary>
		/// Revisions are applied as they are read: on a validation failure the loop stops, earlier
		/// changes stay in the list and are flushed to listeners, and only then is the exception
		/// thrown.
		/// </summary>
		public void ApplyRevisionsFromEnumerator(IRevisionEnumerator<T> revisionEnumerator)
		{
			this.EnsureNotReadOnly();
			if (revisionEnumerator == null)
				throw new ArgumentNullException("revisionEnumerator");
			RevisionEnumerator<T> outputEnumerator = this.OutputEnumerator;
			Revision<T>? failedRevision = new Revision<T>?();
			while (revisionEnumerator.MoveNext())
			{
				RevisionHint hint;
				Revision<T> revision = Revision.GetRevision<T>(revisionEnumerator, out hint);
				if (revision.Operation == RevisionOperation.Insert)
				{
					if (this.ItemValidator != null && !this.ItemValidator(revision.Item))
					{
						failedRevision = new Revision<T>?(revision);
						break;
					}
					this.Items.Insert(revision.Index, revision.Item);
					if (outputEnumerator != null)
						outputEnumerator.Enqueue(revision);
				}
				else
				{
					// A removal hinted as replacement or reorder reads the next revision as its
					// partner: a replacement validates and assigns in place, a reorder removes and
					// reinserts at the partner's index. If no partner can be read, the entry falls
					// through to a plain removal.
					if (hint == RevisionHint.Replacement || hint == RevisionHint.Reorder)
					{
						Revision<T> result;
						if (Revision.TryMoveNext<T>(revisionEnumerator, out result))
						{
							if (hint == RevisionHint.Replacement)
							{
								if (this.ItemValidator != null && !this.ItemValidator(result.Item))
								{
									failedRevision = new Revision<T>?(result);
									break;
								}
								this.Items[revision.Index] = result.Item;
							}
							else
							{
								this.Items.RemoveAt(revision.Index);
								this.Items.Insert(result.Index, result.Item);
							}
							if (outputEnumerator != null)
							{
								outputEnumerator.Enqueue(revision);
								outputEnumerator.Enqueue(result);
								continue;
							}
							continue;
						}
					}
					this.Items.RemoveAt(revision.Index);
					if (outputEnumerator != null)
						outputEnumerator.Enqueue(revision);
				}
			}
			if (outputEnumerator != null)
				outputEnumerator.Flush();
			if (failedRevision.HasValue)
				throw new InvalidOperationException("Validation Failed: " + failedRevision.ToString());
		}

		public int IndexOf(T item)
		{
			return this.Items.IndexOf(item);
		}

		public void Add(T item)
		{
			this.Insert(this.Count, item);
		}

		public bool Contains(T item)
		{
			return this.Items.Contains(item);
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			this.Items.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get
			{
				return this.Items.Count;
			}
		}

		public virtual bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Only the first match is removed, through RemoveAt so the removal is published.
		/// </summary>
		public bool Remove(T item)
		{
			int index = this.IndexOf(item);
			if (index >= 0)
			{
				this.RemoveAt(index);
				return true;
			}
			return false;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return (IEnumerator<T>)this.Items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return (System.Collections.IEnumerator)this.Items.GetEnumerator();
		}

		private SelectableBufferSelector<T> _Selector;
		private readonly List<T> Items = new List<T>();
		private readonly Func<T, bool> ItemValidator;
		private static readonly T[] EmptyArray = new T[0];
	}
}

namespace Skybound.Selective
{
	public class ValueChannel<T> : AbstractChannel<T>
	{
		public ValueChannel()
		{
		}

		public ValueChannel(T initialValue)
		{
			this.SetValue(initialValue, true);
		}

		/// <summary>
		/// A new value is published as a one-value enumerator and a cleared one as an empty
		/// enumerator; an equal value or clearing an empty channel does nothing.
		/// </summary>
		public virtual void SetValue(T value, bool hasValue)
		{
			if (hasValue)
			{
				if (this.HasValue && EqualityComparer<T>.Default.Equals(this.Value, value))
					return;
				this.OnAvailable(new SinglePublisher<T>(value).GetEnumerator());
			}
			else
			{
				if (!this.HasValue)
					return;
				this.OnAvailable(EmptyPublisher<T>.GetEnumerator());
			}
		}

		public T Value
		{
			get
			{
				return base.Value;
			}
			set
			{
				if (this.HasValue && EqualityComparer<T>.Default.Equals(this.Value, value))
					return;
				this.OnAvailable(new SinglePublisher<T>(value).GetEnumerator());
			}
		}

		public void ClearValue()
		{
			if (!this.HasValue)
				return;
			this.OnAvailable(EmptyPublisher<T>.GetEnumerator());
		}

		/// <summary>
		/// Pushes the current value and its presence flag to each subscriber from
		/// EnumerateSubscribers and returns Cancellable.NoEffect rather than a handle of its own.
		/// </summary>
		protected override ICancellable OnSubscribe(Action<IChannelEnumerator<T>> onAvailable)
		{
			foreach (ChannelEnumerator<T> subscriber in this.EnumerateSubscribers())
				subscriber.Yield(this.Value, this.HasValue);
			return Cancellable.NoEffect;
		}
	}
}

namespace Skybound.Selective
{
	public class NonNullValueChannel<T> : ValueChannel<T>
	{
		public NonNullValueChannel()
		{
		}

		public NonNullValueChannel(T initialValue)
		{
			this.Value = initialValue;
		}

		/// <summary>
		/// Null counts as an empty value here, so non-nullable value types never do.
		/// </summary>
		protected override bool IsEmptyValue(T value)
		{
			return (object)value == null;
		}
	}
}
