using System;
using System.Collections.Generic;

namespace Skybound
{
	/// <summary>
	/// Provides extensions for the <see cref="IDictionary&lt;TKey,TValue&gt;"/> interface.
	/// </summary>
	public static class DictionaryExtensions
	{
		/// <summary>
		/// Disposes all values in the dictionary.
		/// </summary>
		/// <param name="dictionary">The dictionary.</param>
		/// <typeparam name="TKey">The type of the keys in the dictionary.</typeparam>
		/// <typeparam name="TValue">
		/// The type of the values in the dictionary. Must implement <see cref="IDisposable"/>.
		/// </typeparam>
		public static void DisposeAllValues<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
			where TValue : IDisposable
		{
			if (dictionary != null)
			{
				// Values are disposed but not removed, so the dictionary still holds disposed
				// objects afterward.
				foreach (var value in dictionary.Values)
				{
					// A reference-type TValue may hold null; for value types the check is always
					// true.
					if (value != null)
					{
						value.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Removes the specified key from the dictionary and disposes
		/// the value that it contains, if exists.
		/// </summary>
		/// <param name="dictionary">The dictionary.</param>
		/// <param name="key">The key.</param>
		/// <typeparam name="TKey">The type of the keys in the dictionary.</typeparam>
		/// <typeparam name="TValue">
		/// The type of the values in the dictionary. Must implement <see cref="IDisposable"/>.
		/// </typeparam>
		public static void RemoveAndDisposeValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
			where TValue : IDisposable
		{
			TValue value;
			// A null dictionary or missing key does nothing and throws nothing.
			if (dictionary != null && dictionary.TryGetValue(key, out value))
			{
				// The entry is removed before disposing, so a throwing Dispose still leaves the
				// key removed.
				dictionary.Remove(key);
				if (value != null)
				{
					value.Dispose();
				}
			}
		}
	}
}
