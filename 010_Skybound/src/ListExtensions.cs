using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound
{
	/// <summary>
	/// Provides range operations and converted views for any collection or list.
	/// </summary>
	public static class ListExtensions
	{
		/// <summary>
		/// Adds each item of <paramref name="items"/> to the collection, in order.
		/// </summary>
		public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			foreach (var item in items)
				collection.Add(item);
		}

		/// <summary>
		/// Removes <paramref name="count"/> items at <paramref name="index"/> and inserts
		/// <paramref name="items"/> in their place.
		/// </summary>
		public static void ReplaceRange<T>(this IList<T> list, int index, int count, IEnumerable<T> items)
		{
			for (int i = 0; i < count; i++)
				list.RemoveAt(index);
			foreach (var item in items)
				list.Insert(index++, item);
		}

		/// <summary>
		/// Moves <paramref name="count"/> items starting at <paramref name="index"/> so that the first
		/// of them ends up at <paramref name="newIndex"/>.
		/// </summary>
		public static void MoveRange<T>(this IList<T> list, int index, int count, int newIndex)
		{
			var moved = new T[count];
			for (int i = 0; i < count; i++)
			{
				moved[i] = list[index];
				list.RemoveAt(index);
			}
			for (int i = 0; i < count; i++)
				list.Insert(newIndex + i, moved[i]);
		}

		/// <summary>
		/// Adds each of <paramref name="items"/> to the collection, in order.
		/// </summary>
		public static void Add<T>(this ICollection<T> collection, params T[] items)
		{
			AddRange(collection, items);
		}

		/// <summary>
		/// Removes every item that <paramref name="match"/> accepts and returns how many were removed.
		/// </summary>
		public static int RemoveAll<T>(this IList<T> list, Predicate<T> match)
		{
			int removed = 0;
			for (int i = list.Count - 1; i >= 0; i--)
			{
				if (match(list[i]))
				{
					list.RemoveAt(i);
					removed++;
				}
			}
			return removed;
		}

		/// <summary>
		/// Returns a live view of the list whose items are read as <typeparamref name="TTo"/>.
		/// </summary>
		public static IList<TTo> AsList<TFrom, TTo>(this IList<TFrom> list) where TTo : TFrom
		{
			return new ConvertedList<TFrom, TTo>(list, item => (TTo)item, item => item);
		}

		/// <summary>
		/// Returns a live view of the list that converts items with <paramref name="convert"/> when
		/// they are read and with <paramref name="convertBack"/> when they are stored or looked up.
		/// </summary>
		public static IList<TTo> AsList<TFrom, TTo>(this IList<TFrom> list, Func<TFrom, TTo> convert, Func<TTo, TFrom> convertBack)
		{
			return new ConvertedList<TFrom, TTo>(list, convert, convertBack);
		}

		/// <summary>
		/// Makes the list hold one item for each key, in the order of <paramref name="keys"/>: an item
		/// whose key is among them is kept (and moved into place), one is created with
		/// <paramref name="create"/> for any other key, and the rest are removed. Only the list's
		/// Insert and RemoveAt are used.
		/// </summary>
		public static void Synchronize<T, TKey>(this IList<T> list, IEnumerable<TKey> keys, Func<T, TKey> getKey, Func<TKey, T> create)
		{
			var comparer = EqualityComparer<TKey>.Default;
			int index = 0;
			foreach (var key in keys)
			{
				int found = -1;
				for (int i = index; i < list.Count && found < 0; i++)
				{
					if (comparer.Equals(getKey(list[i]), key))
						found = i;
				}
				if (found != index)
				{
					T item;
					if (found >= 0)
					{
						item = list[found];
						list.RemoveAt(found);
					}
					else
					{
						item = create(key);
					}
					list.Insert(index, item);
				}
				index++;
			}
			while (list.Count > index)
				list.RemoveAt(list.Count - 1);
		}

		private sealed class ConvertedList<TFrom, TTo> : IList<TTo>
		{
			private readonly IList<TFrom> List;
			private readonly Func<TFrom, TTo> Convert;
			private readonly Func<TTo, TFrom> ConvertBack;

			public ConvertedList(IList<TFrom> list, Func<TFrom, TTo> convert, Func<TTo, TFrom> convertBack)
			{
				List = list;
				Convert = convert;
				ConvertBack = convertBack;
			}

			public TTo this[int index]
			{
				get { return Convert(List[index]); }
				set { List[index] = ConvertBack(value); }
			}

			public int Count { get { return List.Count; } }
			public bool IsReadOnly { get { return List.IsReadOnly; } }
			public void Add(TTo item) { List.Add(ConvertBack(item)); }
			public void Clear() { List.Clear(); }
			public bool Contains(TTo item) { return List.Contains(ConvertBack(item)); }
			public int IndexOf(TTo item) { return List.IndexOf(ConvertBack(item)); }
			public void Insert(int index, TTo item) { List.Insert(index, ConvertBack(item)); }
			public bool Remove(TTo item) { return List.Remove(ConvertBack(item)); }
			public void RemoveAt(int index) { List.RemoveAt(index); }

			public void CopyTo(TTo[] array, int arrayIndex)
			{
				foreach (var item in this)
					array[arrayIndex++] = item;
			}

			public IEnumerator<TTo> GetEnumerator()
			{
				return List.Select(Convert).GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}
	}
}
