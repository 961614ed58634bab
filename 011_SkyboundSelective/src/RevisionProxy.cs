using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Skybound.Selective
{
	/// <summary>
	/// Represents a list which wraps another list and applies revisions to it.
	/// </summary>
	/// <typeparam name="T">The type of item in the list.</typeparam>
	[DebuggerDisplay("Count = {Count}")]
	[DebuggerTypeProxy(typeof(RevisionProxy<>.DebuggerProxy))]
	public sealed class RevisionProxy<T> : IList<T>, IReadOnlyList<T>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RevisionProxy&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="baseList">The base list to which to apply revisions. Changes made to this base list will result in undefined behavior in this instance.</param>
		public RevisionProxy(IReadOnlyList<T> baseList)
		{
			if (baseList == null)
				throw new ArgumentNullException("baseList");

			BaseList = baseList;
			AdjustedCount = baseList.Count;
		}

		/// <summary>
		/// Gets a sequence of revisions which when applied to this instance will return a result equivalent to this instance.
		/// </summary>
		public IReadOnlyList<Revision<T>> GetRevisions()
		{
			if (ReplacedSpans.Count == 0)
				return new Revision<T>[0];

			// A lone span of one item is reported as a single remove, insert or replace. Other
			// shapes fall through to the general removes-then-inserts form.
			if (ReplacedSpans.Count == 1)
			{
				if (ReplacedSpans[0].RemovedCount == 1 && ReplacedSpans[0].InsertedItems.Count == 0)
					return new Revision<T>[] { Revision.CreateRemove(ReplacedSpans[0].BaseIndex, BaseList[ReplacedSpans[0].BaseIndex]) };
				else if (ReplacedSpans[0].RemovedCount == 0 && ReplacedSpans[0].InsertedItems.Count == 1)
					return new Revision<T>[] { Revision.CreateInsert(ReplacedSpans[0].BaseIndex, ReplacedSpans[0].InsertedItems[0]) };
				else if (ReplacedSpans[0].RemovedCount == 1 && ReplacedSpans[0].InsertedItems.Count == 1)
					return Revision.CreateReplace(ReplacedSpans[0].BaseIndex, BaseList[ReplacedSpans[0].BaseIndex], ReplacedSpans[0].InsertedItems[0]);
			}

			var result = new List<Revision<T>>();

			// Removals go from the highest base index down, so each removal leaves the base
			// indices of the ones still pending unchanged.
			for (var i = ReplacedSpans.Count - 1; i >= 0; i--)
			{
				for (var j = ReplacedSpans[i].RemovedCount - 1; j >= 0; j--)
					result.Add(Revision.CreateRemove(ReplacedSpans[i].BaseIndex + j, BaseList[ReplacedSpans[i].BaseIndex + j]));
			}

			// Offset is the net shift (inserted minus removed) from the spans already passed. For
			// example, with a span at base 2 removing 1 and inserting 2, a later span at base 5
			// inserts at 5 + 2 - 1 = 6.
			var offset = 0;

			for (var i = 0; i < ReplacedSpans.Count; i++)
			{
				var valuesLength = ReplacedSpans[i].InsertedItems.Count;

				if (valuesLength > 0)
				{
					for (var j = 0; j < valuesLength; j++)
						result.Add(Revision.CreateInsert(ReplacedSpans[i].BaseIndex + offset + j, ReplacedSpans[i].InsertedItems[j]));

					offset += ReplacedSpans[i].InsertedItems.Count;
				}

				// Removed items come after the inserted ones at a span's position, so the shift is
				// applied only once this span's inserts are placed.
				offset -= ReplacedSpans[i].RemovedCount;
			}

			return result;
		}

		/// <summary>
		/// Gets a sequence of revisions which when applied to this instance will return a result equivalent to this instance. If multiple consecutive revisions
		/// act on the same index, they will be grouped into a single revision.
		/// </summary>
		public IReadOnlyList<Revision<IReadOnlyList<T>>> GetGroupSequentialRevisions()
		{
			var result = new List<Revision<IReadOnlyList<T>>>();
			
			// Same ordering as GetRevisions: grouped removals run from the end backwards, and
			// grouped inserts run forwards with a running offset.
			for (var i = ReplacedSpans.Count - 1; i >= 0; i--)
			{
				var removedLength = ReplacedSpans[i].RemovedCount;

				if (removedLength > 0)
				{
					var removedValues = new List<T>();

					for (var k = 0; k < removedLength; k++)
						removedValues.Add(BaseList[ReplacedSpans[i].BaseIndex + k]);

					result.Add(new Revision<IReadOnlyList<T>> { Index = ReplacedSpans[i].BaseIndex, Item = removedValues, Operation = RevisionOperation.Remove });
				}
			}

			var offset = 0;

			for (var i = 0; i < ReplacedSpans.Count; i++)
			{
				if (ReplacedSpans[i].InsertedItems.Count > 0)
				{
					result.Add(Revision.CreateInsert<IReadOnlyList<T>>(ReplacedSpans[i].BaseIndex + offset, ReplacedSpans[i].InsertedItems.ToList()));
					offset += ReplacedSpans[i].InsertedItems.Count;
				}

				offset -= ReplacedSpans[i].RemovedCount;
			}

			return result;
		}

		/// <summary>
		/// Applies a revision to this value.
		/// </summary>
		public void ApplyRevision(Revision<T> revision)
		{
			if (revision.Index < 0 || (revision.Operation == RevisionOperation.Insert && revision.Index > Count) || (revision.Operation == RevisionOperation.Remove && revision.Index >= Count))   
				throw new ArgumentOutOfRangeException("index");
			
			// Bumped before the change so an enumerator that is open at the time fails on its next
			// step.
			Version++;

			if (revision.Operation == RevisionOperation.Insert)
			{
				AdjustedCount++;

				var adjustment = 0;

				for (var i = 0; i < ReplacedSpans.Count; i++)
				{
					// Turns the span's base index into a current index by adding the net growth of
					// every earlier span.
					var baseIndex = ReplacedSpans[i].BaseIndex + adjustment;

					if (revision.Index < baseIndex)
					{
						ReplacedSpans.Insert(i, new ReplacedSpan { BaseIndex = revision.Index - adjustment, InsertedItems = new List<T> { revision.Item } });
						return;
					}
					else if (revision.Index >= baseIndex && revision.Index <= baseIndex + ReplacedSpans[i].InsertedItems.Count)
					{
						ReplacedSpans[i].InsertedItems.Insert(revision.Index - baseIndex, revision.Item);
						// An insert can bring back an item equal to one the span removed, so
						// matching ends are trimmed off.
						RemoveUnnecessaryReplacements(i);
						return;
					}

					adjustment += ReplacedSpans[i].InsertedItems.Count - ReplacedSpans[i].RemovedCount;
				}

				ReplacedSpans.Add(new ReplacedSpan { BaseIndex = revision.Index - adjustment, InsertedItems = new List<T> { revision.Item } });
			}
			else
			{
				AdjustedCount--;

				var adjustment = 0;

				for (var i = 0; i < ReplacedSpans.Count; i++)
				{
					var baseIndex = ReplacedSpans[i].BaseIndex + adjustment;

					// Removing the item just before a span grows that span backwards by one base
					// item. It may then touch the previous span, so that pair is tried for a
					// merge.
					if (revision.Index == baseIndex - 1)
					{
						// ReplacedSpan is a struct, so it is changed on a copy and written back.
						// InsertedItems is a shared reference and can be changed in place.
						var replacedSpan = ReplacedSpans[i];

						replacedSpan.BaseIndex--;
						replacedSpan.RemovedCount++;

						ReplacedSpans[i] = replacedSpan;

						AttemptForwardMerge(i - 1);

						return;
					}
					else if (revision.Index < baseIndex)
					{
						ReplacedSpans.Insert(i, new ReplacedSpan { BaseIndex = revision.Index - adjustment, InsertedItems = new List<T>(), RemovedCount = 1 });
						return;
					}
					else if (revision.Index >= baseIndex && revision.Index < baseIndex + ReplacedSpans[i].InsertedItems.Count)
					{
						ReplacedSpans[i].InsertedItems.RemoveAt(revision.Index - baseIndex);

						// A span that neither removes nor inserts anything is dropped, so an empty
						// span list keeps meaning "no changes".
						if (ReplacedSpans[i].InsertedItems.Count == 0 && ReplacedSpans[i].RemovedCount == 0)
							ReplacedSpans.RemoveAt(i);
						else
							AttemptForwardMerge(i);

						return;
					}
					else if (revision.Index == baseIndex)
					{
						var replacedSpan = ReplacedSpans[i];

						replacedSpan.RemovedCount++;
						ReplacedSpans[i] = replacedSpan;

						AttemptForwardMerge(i);

						return;
					}

					adjustment += ReplacedSpans[i].InsertedItems.Count - ReplacedSpans[i].RemovedCount;
				}

				ReplacedSpans.Add(new ReplacedSpan { BaseIndex = revision.Index - adjustment, InsertedItems = new List<T>(), RemovedCount = 1 });
			}
		}

		/// <summary>
		/// Trims a matching prefix and suffix where inserted items equal the base items they
		/// replace. For example, removing [a,b,c] and inserting [a,x,c] becomes removing [b] and
		/// inserting [x] at BaseIndex + 1.
		/// </summary>
		private void RemoveUnnecessaryReplacements(int s)
		{
			var replacedSpan = ReplacedSpans[s];

			if (replacedSpan.RemovedCount > 0 && replacedSpan.InsertedItems.Count > 0)
			{
				var replacedCount = Math.Min(replacedSpan.RemovedCount, replacedSpan.InsertedItems.Count);

				var equalAtStart = 0;

				for (var i = 0; i < replacedCount; i++)
				{
					if (!EqualityComparer<T>.Default.Equals(BaseList[replacedSpan.BaseIndex + i], replacedSpan.InsertedItems[i]))
						break;

					equalAtStart++;
				}

				var equalAtEnd = 0;

				// The suffix scan is capped at replacedCount - equalAtStart, so it never counts an
				// item the prefix scan already matched.
				for (var i = 0; i < replacedCount - equalAtStart; i++)
				{
					if (!EqualityComparer<T>.Default.Equals(BaseList[replacedSpan.BaseIndex + replacedSpan.RemovedCount - i - 1], replacedSpan.InsertedItems[replacedSpan.InsertedItems.Count - i - 1]))
						break;

					equalAtEnd++;
				}

				if (equalAtStart > 0 || equalAtEnd > 0)
				{
					replacedSpan.BaseIndex += equalAtStart;
					replacedSpan.RemovedCount -= (equalAtStart + equalAtEnd);

					// The end is trimmed before the start so the count used for the tail range is
					// taken before the front shrinks.
					if (equalAtEnd > 0)
						replacedSpan.InsertedItems.RemoveRange(replacedSpan.InsertedItems.Count - equalAtEnd, equalAtEnd);

					if (equalAtStart > 0)
						replacedSpan.InsertedItems.RemoveRange(0, equalAtStart);

					if (replacedSpan.RemovedCount == 0 && replacedSpan.InsertedItems.Count == 0)
						ReplacedSpans.RemoveAt(s);
					else
						ReplacedSpans[s] = replacedSpan;
				}
			}
		}

		/// <summary>
		/// Merges span s into span s + 1 when s's removed range ends exactly where s + 1 begins. A
		/// negative s or the last index does nothing.
		/// </summary>
		private void AttemptForwardMerge(int s)
		{
			if (s >= 0 && s < ReplacedSpans.Count - 1)
			{
				var firstSpan = ReplacedSpans[s];

				if (firstSpan.BaseIndex + firstSpan.RemovedCount == ReplacedSpans[s + 1].BaseIndex)
				{
					firstSpan.RemovedCount += ReplacedSpans[s + 1].RemovedCount;
					firstSpan.InsertedItems.AddRange(ReplacedSpans[s + 1].InsertedItems);
					ReplacedSpans[s] = firstSpan;
					ReplacedSpans.RemoveAt(s + 1);
				}
			}
		}

		#region IList<T> Members

		/// <summary>
		/// Determines the index of a specific item in this instance.
		/// </summary>
		/// <param name="item">The object to locate in this instance.</param>
		/// <returns>The index of <paramref name="item"/> if found in this instance; otherwise, -1.</returns>
		public int IndexOf(T item)
		{
			return EnumerableEx.IndexOf(this, item, null);
		}

		/// <summary>
		/// Inserts an item to this instance at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which <paramref name="item"/> should be inserted.</param>
		/// <param name="item">The object to insert into this instance.</param>
		public void Insert(int index, T item)
		{
			ApplyRevision(Revision.CreateInsert(index, item));
		}

		/// <summary>
		/// Removes the item at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the item to remove.</param>
		public void RemoveAt(int index)
		{
			// Reading this[index] checks the index and records the removed item in the revision.
			ApplyRevision(Revision.CreateRemove(index, this[index]));
		}

		/// <summary>
		/// Gets or sets the <typeparamref name="T"/> at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to get or set.</param>
		/// <returns>The <typeparamref name="T"/> at the specified index.</returns>
		public T this[int index]
		{
			get 
			{
				// Checked up front because the span walk assumes the index is in range.
				if (index < 0 || index >= Count)
					throw new ArgumentOutOfRangeException("index");

				var adjustment = 0;

				for (var i = 0; i < ReplacedSpans.Count; i++)
				{
					var baseIndex = ReplacedSpans[i].BaseIndex + adjustment;

					if (index < baseIndex)
						return BaseList[index - adjustment];
					else if (index >= baseIndex && index < baseIndex + ReplacedSpans[i].InsertedItems.Count)
						return ReplacedSpans[i].InsertedItems[index - baseIndex];

					adjustment += ReplacedSpans[i].InsertedItems.Count - ReplacedSpans[i].RemovedCount;
				}

				return BaseList[index - adjustment];
			}
			set
			{
				// A replace runs as a remove then an insert at the same index, so it passes
				// through the same merging and trimming as separate edits.
				var revisions = Revision.CreateReplace(index, this[index], value);
				ApplyRevision(revisions[0]);
				ApplyRevision(revisions[1]);
			}
		}

		#endregion

		#region ICollection<T> Members

		/// <summary>
		/// Adds an item to the end of this instance.
		/// </summary>
		/// <param name="item">The object to add to this instance.</param>
		public void Add(T item)
		{
			ApplyRevision(Revision.CreateInsert(Count, item));
		}

		/// <summary>
		/// Removes all items from this instance.
		/// </summary>
		public void Clear()
		{
			ReplacedSpans.Clear();
			// A single span that removes every base item. BaseList itself is never changed.
			ReplacedSpans.Add(new ReplacedSpan { BaseIndex = 0, InsertedItems = new List<T>(), RemovedCount = BaseList.Count });
			AdjustedCount = 0;
		}

		/// <summary>
		/// Determines whether this instance contains a specified item.
		/// </summary>
		/// <param name="item">The object to locate in this instance.</param>
		/// <returns>true if <paramref name="item"/> is found in this instance; otherwise, false.</returns>
		public bool Contains(T item)
		{
			return IndexOf(item) >= 0;
		}

		[ExcludeFromCodeCoverage]
		void ICollection<T>.CopyTo(T[] array, int arrayIndex)
		{
			foreach (var obj in this)
				array[arrayIndex++] = obj;
		}

		[ExcludeFromCodeCoverage]
		bool ICollection<T>.IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// Removes the first occurrence of a specified item from this instance.
		/// </summary>
		/// <param name="item">The item to remove from this instance.</param>
		/// <returns>true if <paramref name="item"/> was successfully removed from this instance; otherwise, false. This method also returns false if <paramref name="item"/> is not found in this instance.</returns>
		public bool Remove(T item)
		{
			int index = IndexOf(item);

			if (index >= 0)
			{
				RemoveAt(index);
				return true;
			}
			else
				return false;
		}
		
		#endregion

		#region IReadOnlyCollection<T> Members

		/// <summary>
		/// Gets the number of elements in the collection.
		/// </summary>
		public int Count
		{
			get { return AdjustedCount; }
		}

		#endregion

		#region IEnumerable<T> Members

		/// <summary>
		/// Returns an enumerator that iterates through this instance.
		/// </summary>
		/// <returns>A <see cref="IEnumerator&lt;T&gt;"/> object that can be used to iterate through this instance.</returns>
		public IEnumerator<T> GetEnumerator()
		{
			// The version is captured when enumeration starts, because an iterator body only
			// begins running on the first MoveNext.
			var requiredVersion = Version;

			var spanIndex = ReplacedSpans.Count == 0 ? -1 : 0;
			var span = spanIndex < 0 ? default(ReplacedSpan) : ReplacedSpans[spanIndex];
			var baseIndex = 0;

			// The loop runs one step past the last base item so that a span at BaseIndex ==
			// BaseList.Count, such as items appended at the end, is still reached.
			while (baseIndex <= BaseList.Count)
			{
				if (spanIndex >= 0 && baseIndex == span.BaseIndex)
				{
					foreach (var obj in span.InsertedItems)
					{
						yield return obj;

						if (Version != requiredVersion)
							throw new InvalidOperationException("Collection was modified; enumeration operation may not execute");
					}

					// The -1 cancels the baseIndex++ below, so the loop skips exactly RemovedCount
					// base items. When RemovedCount is 0 it stays on the same base item, which is
					// then yielded on the next pass.
					baseIndex += span.RemovedCount - 1;
					spanIndex = spanIndex == ReplacedSpans.Count - 1 ? -1 : spanIndex + 1;
					span = spanIndex < 0 ? default(ReplacedSpan) : ReplacedSpans[spanIndex];
				}
				else if (baseIndex < BaseList.Count)
				{
					yield return BaseList[baseIndex];

					if (Version != requiredVersion)
						throw new InvalidOperationException("Collection was modified; enumeration operation may not execute");
				}

				baseIndex++;
			}
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		/// <summary>
		/// Each span replaces RemovedCount items of BaseList starting at BaseIndex with
		/// InsertedItems. BaseIndex is always in BaseList coordinates, and ApplyRevision keeps the
		/// spans sorted by BaseIndex.
		/// </summary>
		private struct ReplacedSpan
		{
			public int BaseIndex;
			public int RemovedCount;
			public List<T> InsertedItems;
		}

		private readonly IReadOnlyList<T> BaseList;
		/// <summary>
		/// Ordered by BaseIndex. An empty list means the contents equal BaseList.
		/// </summary>
		private readonly List<ReplacedSpan> ReplacedSpans = new List<ReplacedSpan>();
		private int AdjustedCount;
		private int Version;

		[ExcludeFromCodeCoverage]
		internal class DebuggerProxy
		{
			private RevisionProxy<T> _RevisionProxy;

			public DebuggerProxy(RevisionProxy<T> revisionProxy)
			{
				if (revisionProxy == null)
					throw new ArgumentNullException("revisionProxy");

				_RevisionProxy = revisionProxy;
			}

			[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
			public T[] Items
			{
				get
				{
					// Uses the enumerator, so the debugger view shows the revised contents, not
					// BaseList.
					return _RevisionProxy.ToArray();
				}
			}
		}
	}

	/// <summary>
	/// Provides extension methods for RevisionProxy.
	/// </summary>
	public static class RevisionProxy
	{
		/// <summary>
		/// Creates a RevisionProxy from an IReadOnlyList.
		/// </summary>
		/// <typeparam name="T">The type of item in the list.</typeparam>
		/// <param name="baseList">The base list to which to apply revisions. Changes made to this base list will result in undefined behavior in this instance.</param>
		public static RevisionProxy<T> CreateRevisionProxy<T>(this IReadOnlyList<T> baseList)
		{
			return new RevisionProxy<T>(baseList);
		}
	}
}
