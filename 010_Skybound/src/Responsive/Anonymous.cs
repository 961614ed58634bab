using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Skybound.Responsive
{
	/// <summary>
	/// Provides static constructors for anonymous object implementations demanded by some APIs.
	/// </summary>
	[DebuggerStepThrough]
	public static class Anonymous
	{
		/// <summary>
		/// Creates an anonymous enumerable object around a strongly typed enumerator constructor delegate.
		/// </summary>
		/// <remarks>
		/// <para>Use this static method for situations where you don't want to or can't create a new type for an implementation
		/// of <see cref="IEnumerable{T}"/>. The enumerator constructor delegate will be used to create a new enumerator
		/// for each call to <see cref="IEnumerable{T}.GetEnumerator"/>.</para>
		/// </remarks>
		/// <example>
		/// <para>The following example shows how to use <see cref="Anonymous"/> to create an enumerable range of integers.
		/// All of the complex state that needs to be managed by the enumerator can be captured in the enumerator constructor
		/// delegate.</para>
		/// <code>
		/// static IEnumerable&lt;int&gt; Range(int count)
		/// {
		///     return Anonymous.Enumerable(() =>
		///     {
		///         int index = -1;
		///         return Anonymous.Enumerator(
		///             () => index,
		///             () => ++index &lt; count,
		///             () => index = -1,
		///             () => { });
		///     });
		/// }
		/// </code></example>
		/// <typeparam name="T">The type of enumerated values.</typeparam>
		/// <param name="getEnumerator">A delegate that returns a new implementation of <see cref="IEnumerator{T}"/> for each
		/// call to <see cref="IEnumerable{T}.GetEnumerator"/>.</param>
		/// <returns>An anonymous enumerable object around a strongly typed enumerator constructor delegate.</returns>
		public static IEnumerable<T> Enumerable<T>(Func<IEnumerator<T>> getEnumerator)
		{
			// A null getEnumerator is accepted here and fails only when the enumerable is first
			// enumerated, not at construction.
			return new AnonymousEnumerable<T>(getEnumerator);
		}

		/// <summary>
		/// Creates an anonymous enumerator object around strongly typed delegates.
		/// </summary>
		/// <typeparam name="T">The type of enumerated values.</typeparam>
		/// <param name="current">The implementation of <see cref="IEnumerator{T}.Current"/>.</param>
		/// <param name="moveNext">The implementation of <see cref="M:System.Collections.Generic.IEnumerator`1.MoveNext"/>.</param>
		/// <param name="reset">The implementation of <see cref="M:System.Collections.IEnumerator.Reset"/>.</param>
		/// <param name="dispose">The implementation of <see cref="M:System.IDisposable.Dispose"/>.</param>
		/// <returns>An anonymous enumerator object around strongly typed delegates.</returns>
		public static IEnumerator<T> Enumerator<T>(Func<T> current, Func<bool> moveNext, Action reset, Action dispose)
		{
			return new AnonymousEnumerator<T>(current, moveNext, reset, dispose);
		}

		/// <summary>
		/// Creates an <see cref="IReadOnlyList{T}"/> for situations where an API requires an implementation of the interface
		/// and you don't want to facilitate the creation of a complete class implementation.
		/// </summary>
		/// <typeparam name="T">The type of list element.</typeparam>
		/// <param name="getCount">A strongly typed delegate that corresponds to the <see cref="IReadOnlyCollection{T}.Count"/> property.</param>
		/// <param name="getItem">A strongly typed delegate that corresponds to the <see cref="IReadOnlyList{T}"/> indexer property.</param>
		/// <returns>An implementation of <see cref="IReadOnlyList{T}"/> that uses the given delegates to fulfill the
		/// interface contract.</returns>
		public static IReadOnlyList<T> ReadOnlyList<T>(Func<int> getCount, Func<int, T> getItem)
		{
			Require.NotNull(getCount, "getCount");
			Require.NotNull(getItem, "getItem");
			return new AnonymousReadOnlyList<T>(getCount, getItem);
		}

		/// <summary>
		/// Creates an <see cref="IEqualityComparer{T}"/> when one is required by some API, but you don't
		/// want to or cannot facilitate a custom type.
		/// </summary>
		/// <typeparam name="T">The type of value to be compared.</typeparam>
		/// <param name="equals">The strongly typed delegate that corresponds to <see cref="IEqualityComparer{T}.Equals"/>.</param>
		/// <param name="getHashCode">The strongly typed delegate that corresponds to <see cref="IEqualityComparer{T}.GetHashCode"/>.</param>
		/// <returns>An anonymous implementation of <see cref="IEqualityComparer{T}"/>.</returns>
		public static IEqualityComparer<T> EqualityComparer<T>(Func<T, T, bool> equals, Func<T, int> getHashCode)
		{
			return new AnonymousEqualityComparer<T>(equals, getHashCode);
		}

		/// <summary>
		/// Creates an <see cref="IComparer{T}"/> anonymously from a strongly typed comparison delegate.
		/// </summary>
		/// <typeparam name="T">The type of value to be compared.</typeparam>
		/// <param name="compare">The strongly typed comparison delegate.</param>
		/// <returns>An anonymous implementation of <see cref="IComparer{T}"/>.</returns>
		public static IComparer<T> Comparer<T>(Comparison<T> compare)
		{
			return new AnonymousComparer<T>(compare);
		}

		/// <summary>
		/// Creates an <see cref="IDisposable"/> anonymously from an <see cref="Action"/> delegate that corresponds to its Dispose method.
		/// </summary>
		/// <param name="dispose">A delegate implementation of the Dispose method.</param>
		/// <returns>An anonymous implementation of <see cref="IDisposable"/>.</returns>
		public static IDisposable Disposable(Action dispose)
		{
			return new AnonymousDisposable(dispose);
		}

		[DebuggerStepThrough]
		private sealed class AnonymousEnumerable<T> : IEnumerable<T>
		{
			private readonly Func<IEnumerator<T>> _GetEnumerator;

			public AnonymousEnumerable(Func<IEnumerator<T>> getEnumerator)
			{
				_GetEnumerator = getEnumerator;
			}

			/// <summary>
			/// Each call runs the constructor delegate again, so every foreach gets its own
			/// enumerator and no state is shared between passes.
			/// </summary>
			public IEnumerator<T> GetEnumerator() { return _GetEnumerator(); }
			/// <summary>
			/// The non-generic path goes through the same delegate, so both interfaces see
			/// identical sequences.
			/// </summary>
			IEnumerator IEnumerable.GetEnumerator() { return _GetEnumerator(); }
		}

		[DebuggerStepThrough]
		private sealed class AnonymousEnumerator<T> : IEnumerator<T>
		{
			private readonly Func<T> _Current;
			private readonly Action _Dispose;
			private readonly Func<bool> _MoveNext;
			private readonly Action _Reset;

			public AnonymousEnumerator(Func<T> current, Func<bool> moveNext, Action reset, Action dispose)
			{
				_Current = current;
				_MoveNext = moveNext;
				_Reset = reset;
				_Dispose = dispose;
			}

			public T Current { get { return _Current(); } }
			public void Dispose() { _Dispose(); }
			/// <summary>
			/// For value types the non-generic Current boxes the value on every read.
			/// </summary>
			object IEnumerator.Current { get { return _Current(); } }
			public bool MoveNext() { return _MoveNext(); }
			public void Reset() { _Reset(); }
		}

		/// <summary>
		/// The debugger proxy shows the items as a flat array instead of the interface members.
		/// </summary>
		[DebuggerStepThrough, DebuggerDisplay("Count = {Count}")]
		[DebuggerTypeProxy(typeof(AbstractReadOnlyList<>.DebuggerProxy))]
		private abstract class AbstractReadOnlyList<T> : IReadOnlyList<T>, IList<T>, IList
		{
			#region IList<T> Members
			public int IndexOf(T item)
			{
				System.Collections.Generic.EqualityComparer<T> comparer = System.Collections.Generic.EqualityComparer<T>.Default;
				// Count is read once before the loop, so items added or removed by the count
				// delegate during the search are not seen. Items are compared with the default
				// equality comparer, not any comparer the caller may use.
				for (int count = Count, index = 0; index < count; index++)
				{
					if (comparer.Equals(item, this[index]))
					{
						return index;
					}
				}
				return -1;
			}

			public void Insert(int index, T item)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			T IList<T>.this[int index]
			{
				get
				{
					// An index at or past Count throws ArgumentOutOfRangeException before the item
					// getter is reached.
					if (index >= Count)
					{
						throw new ArgumentOutOfRangeException("index");
					}
					return this[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}
			#endregion
			#region ICollection<T> Members
			public void Add(T item)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				throw new NotSupportedException();
			}

			public bool Contains(T item)
			{
				return IndexOf(item) >= 0;
			}

			public void CopyTo(T[] array, int arrayIndex)
			{
				Require.NotNull(array, "array");
				// The first check keeps arrayIndex within the array, and equal to Length is
				// allowed for an empty list.
				Require.InRange(arrayIndex, arrayIndex >= 0 && arrayIndex <= array.Length, "arrayIndex");
				int count = Count;
				// The whole list must fit. For example, an array of length 10 and a Count of 4
				// allow arrayIndex from 0 to 6.
				Require.InRange(arrayIndex, arrayIndex + count <= array.Length, "arrayIndex");
				for (int index = 0; index < count; index++)
				{
					array[arrayIndex + index] = this[index];
				}
			}

			public bool IsReadOnly { get { return true; } }

			public bool Remove(T item)
			{
				throw new NotSupportedException();
			}
			#endregion
			#region IEnumerable<T> Members
			public IEnumerator<T> GetEnumerator()
			{
				// Count is captured when enumeration starts, so a list whose count delegate
				// changes mid-loop still yields exactly the starting number of items.
				for (int count = Count, i = 0; i < count; i++)
				{
					yield return this[i];
				}
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
			#endregion
			#region IList Implementation
			public int Add(object value)
			{
				throw new NotSupportedException();
			}

			public bool Contains(object value)
			{
				// The cast in IndexOf(object) throws InvalidCastException for an object of another
				// type, and fails on null when T is a value type.
				return IndexOf(value) >= 0;
			}

			public int IndexOf(object value)
			{
				return IndexOf((T)value);
			}

			public void Insert(int index, object value)
			{
				throw new NotSupportedException();
			}

			public bool IsFixedSize { get { return false; } }

			public void Remove(object value)
			{
				throw new NotSupportedException();
			}

			object IList.this[int index]
			{
				get
				{
					return this[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}
			#endregion
			#region ICollection Implementation
			public void CopyTo(Array array, int index)
			{
				Require.NotNull(array, "array");
				// The array must really be a T[]. Any other element type throws
				// InvalidCastException instead of being converted.
				CopyTo((T[])array, index);
			}

			public bool IsSynchronized { get { return false; } }
			public object SyncRoot { get { return null; } }
			#endregion
			#region IReadOnlyList Implementation
			public abstract int Count { get; }
			public abstract T this[int index] { get; }
			#endregion

			internal class DebuggerProxy
			{
				private AbstractReadOnlyList<T> List;

				public DebuggerProxy(AbstractReadOnlyList<T> list)
				{
					this.List = list;
				}

				[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
				public T[] Values
				{
					get
					{
						// ToArray enumerates through GetEnumerator, so the debugger view is a
						// snapshot that calls the item delegate once per index.
						return List.ToArray();
					}
				}
			}
		}

		[DebuggerStepThrough]
		private sealed class AnonymousReadOnlyList<T> : AbstractReadOnlyList<T>
		{
			public AnonymousReadOnlyList(Func<int> getCount, Func<int, T> getItem)
			{
				GetCount = getCount;
				GetItem = getItem;
			}

			private readonly Func<int> GetCount;
			/// <summary>
			/// The count delegate runs on every access, so the list follows live changes in
			/// whatever the delegate reads.
			/// </summary>
			public override int Count { get { return GetCount(); } }

			private readonly Func<int, T> GetItem;
			/// <summary>
			/// The index is passed through unchanged, and range handling is left to the item
			/// delegate.
			/// </summary>
			public override T this[int index] { get { return GetItem(index); } }
		}

		[DebuggerStepThrough]
		private sealed class AnonymousEqualityComparer<T> : IEqualityComparer<T>
		{
			private readonly Func<T, T, bool> _Equals;
			private readonly Func<T, int> _GetHashCode;

			public AnonymousEqualityComparer(Func<T, T, bool> equals, Func<T, int> getHashCode)
			{
				_Equals = equals;
				_GetHashCode = getHashCode;
			}

			public bool Equals(T x, T y) { return _Equals(x, y); }
			public int GetHashCode(T obj) { return _GetHashCode(obj); }
		}

		[DebuggerStepThrough]
		private sealed class AnonymousComparer<T> : IComparer<T>
		{
			private readonly Comparison<T> _Compare;

			public AnonymousComparer(Comparison<T> compare)
			{
				_Compare = compare;
			}

			public int Compare(T x, T y)
			{
				return _Compare(x, y);
			}
		}

		[DebuggerStepThrough]
		private sealed class AnonymousDisposable : IDisposable
		{
			private readonly Action _Dispose;

			public AnonymousDisposable(Action dispose)
			{
				_Dispose = dispose;
			}
			/// <summary>
			/// Each call invokes the delegate again, because nothing here guards against repeated
			/// Dispose calls.
			/// </summary>
			public void Dispose() { _Dispose(); }
		}
	}
}
