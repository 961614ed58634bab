using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound
{
	/// <summary>
	/// Provides helpers that step over null values instead of throwing.
	/// </summary>
	public static class NullSafe
	{
		/// <summary>
		/// Returns <paramref name="func"/> applied to <paramref name="obj"/>, or the default value of
		/// <typeparamref name="TResult"/> when <paramref name="obj"/> is null.
		/// </summary>
		public static TResult IfNotNull<T, TResult>(this T obj, Func<T, TResult> func)
		{
			return obj == null ? default(TResult) : func(obj);
		}

		/// <summary>
		/// Returns <paramref name="func"/> applied to <paramref name="obj"/>, or
		/// <paramref name="defaultValue"/> when <paramref name="obj"/> is null.
		/// </summary>
		public static TResult IfNotNull<T, TResult>(this T obj, Func<T, TResult> func, TResult defaultValue)
		{
			return obj == null ? defaultValue : func(obj);
		}

		/// <summary>
		/// Returns the sequence, or an empty sequence when it is null.
		/// </summary>
		public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> sequence)
		{
			return sequence ?? Enumerable.Empty<T>();
		}

		/// <summary>
		/// Returns true when the sequence is null or has no elements.
		/// </summary>
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> sequence)
		{
			return sequence == null || !sequence.Any();
		}
	}
}
