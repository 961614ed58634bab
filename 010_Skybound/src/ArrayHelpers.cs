using System;
using System.Collections.Generic;

namespace Skybound
{
	/// <summary>Contains helper methods dealing with arrays.</summary>
	public static class ArrayHelpers
	{
		/// <summary>
		/// Removes a specified number of elements from the provided array and returns the array.
		/// </summary>
		/// <param name="index">The index at which to begin removal.</param>
		/// <param name="count">The number of elements to remove.</param>
		/// <returns>The new array with the elements removed.</returns>
		public static T[] RemoveRange<T>(this T[] array, int index, int count)
		{
			if (array == null)
				throw new ArgumentNullException("array");
			if (count < 0)
				throw new ArgumentException("count");
			// Callers may pass index equal to the array length when count is 0, which yields a
			// plain copy; index plus count past the end is rejected.
			if (index < 0 || index + count > array.Length)
				throw new ArgumentException("index");

			// Removing every element returns a fresh empty array rather than the original, so the
			// result never aliases the input.
			if (array.Length == count)
				return new T[0];
			// A zero-count removal still returns a copy, so callers may modify the result without
			// touching the source array.
			if (count == 0)
				return (T[])array.Clone();

			T[] newArray = new T[array.Length - count];
			Array.Copy(array, 0, newArray, 0, index);
			// The tail after the removed block is shifted left by count; removing 2 at index 1
			// from five elements copies element 0, then elements 3 and 4 into slots 1 and 2.
			Array.Copy(array, index + count, newArray, index, array.Length - index - count);
			return newArray;
		}

		/// <summary>
		/// Inserts the provided value at a specified place within the provided array and returns the array.
		/// </summary>
		/// <param name="index">The index at which the value should become the array's new element.</param>
		/// <param name="item">The value to insert.</param>
		/// <returns>The modified array with the value inserted.</returns>
		public static T[] Insert<T>(this T[] array, int index, T item)
		{
			if (array == null)
				throw new ArgumentNullException("array");
			// Index may equal the length, which appends the item at the end.
			if (index < 0 || index > array.Length)
				throw new ArgumentException("index");

			T[] newArray = new T[array.Length + 1];
			if (array.Length != 0)
			{
				Array.Copy(array, 0, newArray, 0, index);
				// The tail is copied one slot to the right only when something follows the
				// insertion point; appending skips this copy.
				if (index < array.Length)
					Array.Copy(array, index, newArray, index + 1, array.Length - index);
			}
			
			// The new slot is written last, after both halves of the old array have been placed
			// around it.
			newArray[index] = item;
			return newArray;
		}

		/// <summary>
		/// Inserts the provided values at a specified place within the provided array and returns the array.
		/// </summary>
		/// <param name="index">The index at which the first inserted value shoud become the array's new element.</param>
		/// <param name="items">The values to insert.</param>
		/// <returns>The modified array with the value inserted.</returns>
		public static T[] InsertRange<T>(this T[] array, int index, T[] items)
		{
			if (array == null)
				throw new ArgumentNullException("array");
			if (index < 0 || index > array.Length)
				throw new ArgumentException("index");
			if (items == null)
				throw new ArgumentNullException("items");

			// An empty items array produces a same-length copy of the input.
			T[] newArray = new T[array.Length + items.Length];
			if (array.Length != 0)
			{
				Array.Copy(array, 0, newArray, 0, index);
				if (index < array.Length)
					Array.Copy(array, index, newArray, index + items.Length, array.Length - index);
			}

			// Items are copied into the gap left between the head and the shifted tail.
			Array.Copy(items, 0, newArray, index, items.Length);
			return newArray;
		}

		/// <summary>
		/// Determines whether the supplied array has the same
		/// length and elements as another array.
		/// </summary>
		/// <param name="otherArray">The value being compared with.</param>
		/// <returns>true if the arrays, lengths, and elements are equal; otherwise, false.</returns>
		/// The elements are compared using the default EqualityComparer.
		public static bool LengthAndElementsEqual<T>(this T[] array, T[] otherArray)
		{
			// Reference equality also covers both arrays being null, which counts as equal.
			if (array == otherArray)
				return true;
			if (array == null || otherArray == null)
				return false;

			if (array.Length != otherArray.Length)
				return false;

			var eqComparer = EqualityComparer<T>.Default;
			for (int i = 0; i < array.Length; i++)
			{
				if (!eqComparer.Equals(array[i], otherArray[i]))
					return false;
			}
			return true;
		}

		/// <summary>Returns a hash code of the array's contensts.</summary>
		/// <returns>A 32-bit signed integer hash code.</returns>
		public static int GetHashCodeForContents<T>(this T[] array)
		{
			int hash = 0;
			if (array != null)
			{
				foreach (var element in array)
					hash ^= (element == null) ? 0 : element.GetHashCode();
			}
			return hash;
		}
	}
}
