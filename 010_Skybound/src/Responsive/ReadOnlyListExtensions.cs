using System.Collections.Generic;

namespace Skybound.Responsive
{
	/// <summary>
	/// Provides extension methods each returning a read-only list.
	/// </summary>
	public static class ReadOnlyListExtensions
	{
		/// <summary>
		/// Concatenates two read-only lists into a single new list.
		/// </summary>
		/// <typeparam name="T">The type of list item.</typeparam>
		/// <param name="first">The first list to be concatenated.</param>
		/// <param name="second">The second list to be concatenated.  It is appended to <paramref name="first"/>.</param>
		/// <returns>A new <see cref="IReadOnlyList{T}"/> that is the concatenation of both parameter lists.</returns>
		public static IReadOnlyList<T> ReadOnlyConcat<T>(this IReadOnlyList<T> first, IReadOnlyList<T> second)
		{
			Require.NotNull(first, "first");
			Require.NotNull(second, "second");
			return Anonymous.ReadOnlyList(
				() => first.Count + second.Count,
				index =>
				{
					// Both counts are read on every access, so the concatenation follows later
					// changes to either list.
					int index1 = first.Count;
					// Indexes below the first list's count map to the first list, and the rest are
					// shifted into the second. For example, with counts 3 and 2, index 4 reads
					// second[1].
					return index >= index1 ? second[index - index1] : first[index];
				});
		}
	}
}
