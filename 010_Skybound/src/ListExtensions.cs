using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound
{
	/// <summary>
	/// Provides range operations for any collection or list.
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
	}
}
