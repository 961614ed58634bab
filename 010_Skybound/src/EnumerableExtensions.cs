using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Skybound
{
	/// <summary>
	/// Provides useful enumerable related methods.
	/// </summary>
	public static class EnumerableExtensions
	{
		#region JoinToString

		/// <summary>
		/// Joins all the elements of a sequence with an empty string in between,
		/// to the final string object.
		/// </summary>
		/// <param name="sequence">The sequence.</param>
		/// <returns>The final joined string object.</returns>
		public static String JoinToString(this System.Collections.IEnumerable sequence)
		{
			// Each element is appended with StringBuilder.Append(object), so null elements add
			// nothing.
			return JoinToString(sequence, "");
		}

		/// <summary>
		/// Joins all the elements of a sequence with the specified string delimiter in between,
		/// to the final string object.
		/// </summary>
		/// <param name="sequence">The sequence.</param>
		/// <param name="delimiter">The string delimiter.</param>
		/// <returns>The final joined string object.</returns>
		public static String JoinToString(this System.Collections.IEnumerable sequence, String delimiter)
		{
			Require.NotNull(sequence, "sequence");
			StringBuilder sb = new StringBuilder();
			Boolean isFirst = true;
			foreach (Object i in sequence)
			{
				if (!isFirst)
				{
					sb.Append(delimiter);
				}
				else
				{
					isFirst = false;
				}
				sb.Append(i);
			}
			return sb.ToString();
		}
		#endregion

		#region IndexOf

		/// <summary>
		/// Returns the first index of an element that was found in the sequence.
		/// </summary>
		/// <typeparam name="T">The type of the elements in the enumerable sequence.</typeparam>
		/// <param name="self">The sequence itself.</param>
		/// <param name="match">The item to search for.</param>
		/// <returns>An integer representing the index of the found item, -1 otherwise if not found.</returns>
		public static Int32 IndexOf<T>(this IEnumerable<T> self, T match)
		{
			Require.NotNull(self, "self");
			// A null match always returns -1, even when the sequence holds null elements.
			if (match == null)
			{
				return -1;
			}
			var comparer = EqualityComparer<T>.Default;
			Int32 index = 0;
			foreach (T element in self)
			{
				if (comparer.Equals(element, match))
				{
					return index;
				}
				index++;
			}
			return -1;
		}

		/// <summary>
		/// Returns the first index of an element that was found in the sequence.
		/// </summary>
		/// <typeparam name="T">The type of the elements in the enumerable sequence.</typeparam>
		/// <param name="self">The sequence itself.</param>
		/// <param name="match">The method that matches the item to search for.</param>
		/// <returns>An integer representing the index of the found item, -1 otherwise if not found.</returns>
		public static Int32 FindIndex<T>(this IEnumerable<T> self, Predicate<T> match)
		{
			Require.NotNull(self, "self");
			if (match == null)
			{
				return -1;
			}
			Int32 index = 0;
			foreach (T element in self)
			{
				if (match(element))
				{
					return index;
				}
				index++;
			}
			return -1;
		}

		/// <summary>
		/// Returns the first index of an element that was found in the sequence.
		/// </summary>
		/// <typeparam name="T">The type of the elements in the enumerable sequence.</typeparam>
		/// <param name="self">The sequence itself.</param>
		/// <param name="startAt">The zero-based index of the element
		/// in the sequence to start searching.</param>
		/// <param name="match">The method that matches the item to search for.</param>
		/// <returns>An integer representing the index of the found item, -1 otherwise if not found.</returns>
		public static Int32 FindIndex<T>(this IEnumerable<T> self, Int32 startAt, Predicate<T> match)
		{
			Require.NotNull(self, "self");
			if (match == null)
			{
				return -1;
			}
			Int32 index = 0;
			// The returned index counts from the start of the whole sequence, not from startAt.
			foreach (T element in self.Skip(startAt))
			{
				if (match(element))
				{
					return startAt + index;
				}
				index++;
			}
			return -1;
		}

		/// <summary>
		/// Returns the first index of an element that was found in the sequence.
		/// </summary>
		/// <typeparam name="T">The type of the elements in the enumerable sequence.</typeparam>
		/// <param name="self">The sequence itself.</param>
		/// <param name="startAt">The zero-based index of the element
		/// in the sequence to start searching.</param>
		/// <param name="count">The number of elements to process.</param>
		/// <param name="match">The method that matches the item to search for.</param>
		/// <returns>An integer representing the index of the found item, -1 otherwise if not found.</returns>
		public static Int32 FindIndex<T>(this IEnumerable<T> self, Int32 startAt, Int32 count, Predicate<T> match)
		{
			Require.NotNull(self, "self");
			if (match == null)
			{
				return -1;
			}
			Int32 index = 0;
			// Take limits the search to count elements after startAt; a count of zero or less
			// returns -1.
			foreach (T element in self.Skip(startAt).Take(count))
			{
				if (match(element))
				{
					return startAt + index;
				}
				index++;
			}
			return -1;
		}

		/// <summary>
		/// Finds all the indexes in an enumerable sequence, which satisfy the specified condition.
		/// </summary>
		/// <typeparam name="T"><typeparamref name="T"/></typeparam>
		/// <param name="self">The sequence that is to be searched /over/.</param>
		/// <param name="match">The method with a predicate.</param>
		/// <returns>An enumerable sequence of indexes.</returns>
		public static IEnumerable<Int32> FindIndexes<T>(this IEnumerable<T> self, Predicate<T> match)
		{
			// This is an iterator, so this null check and the null-match early exit run only when
			// enumeration begins, not when the method is called.
			Require.NotNull(self, "self");
			if (match == null)
			{
				yield break;
			}
			Int32 index = 0;
			foreach (T element in self)
			{
				if (match(element))
				{
					yield return index;
				}
				index++;
			}
		}

		/// <summary>
		/// Returns the last index of an element that was found in the sequence.
		/// </summary>
		/// <typeparam name="T">The type of the elements in the enumerable sequence.</typeparam>
		/// <param name="self">The sequence itself.</param>
		/// <param name="match">The method that matches the item to search for.</param>
		/// <returns>An integer representing the index of the found item, -1 otherwise if not found.</returns>
		public static Int32 FindLastIndex<T>(this IEnumerable<T> self, Predicate<T> match)
		{
			Require.NotNull(self, "self");
			if (match == null)
			{
				return -1;
			}
			// A sequence that is not an IList is copied in full first so it can be searched
			// backward.
			IList<T> list = self as IList<T> ?? self.ToList();
			for (Int32 i = list.Count - 1; i >= 0; i--)
			{
				if (match(list[i]))
				{
					return i;
				}
			}
			return -1;
		}
		#endregion

		#region ForEach

		/// <summary>
		/// Performs the specified action on each element of the sequence.
		/// </summary>
		/// <typeparam name="T">The type of the elements.</typeparam>
		/// <param name="self">The sequence to operate on.</param>
		/// <param name="perform">The method that performs the action.</param>
		public static void ForEach<T>(this IEnumerable<T> self, Action<T> perform)
		{
			Require.NotNull(self, "self");
			if (perform == null)
			{
				return;
			}
			foreach (T element in self)
			{
				perform(element);
			}
		}

		/// <summary>
		/// Performs the specified action on each element of the sequence.
		/// </summary>
		/// <typeparam name="T">The type of the elements.</typeparam>
		/// <param name="self">The sequence to operate on.</param>
		/// <param name="perform">The method that performs the action.</param>
		public static void ForEach<T>(this IEnumerable<T> self, Action<int, T> perform)
		{
			Require.NotNull(self, "self");
			if (perform == null)
			{
				return;
			}
			int index = 0;
			foreach (T element in self)
			{
				// Indexes start at 0 and increase by one per element in enumeration order.
				perform(index ++, element);
			}
		}

		#endregion

		/// <summary>
		/// Returns an enumerable sequence end with the specified element.
		/// </summary>
		/// <typeparam name="T">The type of the elements upon sequence.</typeparam>
		/// <param name="self">The sequence itself.</param>
		/// <param name="append">The element to append to the end.</param>
		/// <returns>The enumerable sequence.</returns>
		public static IEnumerable<T> Append<T>(this IEnumerable<T> self, T append)
		{
			// Iterator: nothing runs, and a null self does not throw, until enumeration begins.
			foreach (T element in self)
			{
				yield return element;
			}
			yield return append;
		}
		
		/// <summary>
		/// Returns elements while the specified condition is true from a starting point.
		/// </summary>
		/// <typeparam name="T">The type of the elements in the sequence.</typeparam>
		/// <param name="self">The element to start with.</param>
		/// <param name="condition">The condition that must hold true for next elements.</param>
		/// <param name="getNext">The method to get the next element.</param>
		/// <returns>An enumerable sequence.</returns>
		public static IEnumerable<T> While<T>(T self, Func<T, bool> condition, Func<T, T> getNext)
		{
			var element = self;
			// The condition is tested before each yield; if it fails for the starting value the
			// sequence is empty.
			while (condition(element))
			{
				yield return element;
				element = getNext(element);
			}
		}

		/// <summary>
		/// Performs the specified action on each element of the enumerable sequence
		/// after the element is consumed by the next level of enumerable chain.
		/// </summary>
		/// <typeparam name="T">The type of the elements in the sequence.</typeparam>
		/// <param name="sequence">The sequence itself.</param>
		/// <param name="action">The method to perform the action.</param>
		/// <returns>An enumerable sequence.</returns>
		/// <remarks>This is a deferred enumerable method.</remarks>
		public static IEnumerable<T> Do<T>(this IEnumerable<T> sequence, Action<T> action)
		{
			Require.NotNull(sequence, "sequence");
			Require.NotNull(action, "action");
			// The checks are kept in this non-iterator method so null arguments throw at the call,
			// not at the first enumeration.
			return sequence.DoDeferred(action);
		}

		private static IEnumerable<T> DoDeferred<T>(this IEnumerable<T> sequence, Action<T> action)
		{
			foreach (var element in sequence)
			{
				// The action runs before the element is yielded, and runs again for each separate
				// enumeration.
				action(element);
				yield return element;
			}
		}

		/// <summary>
		/// Asynchronously determines if all elements of the specified sequence
		/// satisfy the condition.
		/// </summary>
		/// <typeparam name="T">The element type.</typeparam>
		/// <param name="sequence">The source sequence.</param>
		/// <param name="predicate">The predicate to test.</param>
		public static async Task<Boolean> AllAsync<T>(this IEnumerable<T> sequence, Func<T, Task<Boolean>> predicate)
		{
			Require.NotNull(sequence, "sequence");
			Require.NotNull(predicate, "predicate");
			// Predicates are awaited one at a time in order; enumeration stops at the first false.
			foreach (T element in sequence)
			{
				bool r = await predicate(element);
				if (!r)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Asynchronously determines if any element of the specified sequence
		/// satisfies the condition.
		/// </summary>
		/// <typeparam name="T">The element type.</typeparam>
		/// <param name="sequence">The source sequence.</param>
		/// <param name="predicate">The predicate to test.</param>
		public static async Task<Boolean> AnyAsync<T>(this IEnumerable<T> sequence, Func<T, Task<Boolean>> predicate)
		{
			Require.NotNull(sequence, "sequence");
			Require.NotNull(predicate, "predicate");
			// Stops at the first true result; an empty sequence gives false.
			foreach (T element in sequence)
			{
				bool r = await predicate(element);
				if (r)
				{
					return true;
				}
			}
			return false;
		}
	}
}
