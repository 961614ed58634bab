using System;
using System.Collections.Generic;

namespace Skybound.XApp
{
	/// <summary>
	/// Represents a table of theme categories, keyed by their type.
	/// </summary>
	public sealed class XThemeCategoryTable
	{
		/// <summary>
		/// Keyed by the type argument, so there is at most one category per exact type; a subclass
		/// instance stored under its base type is found only by that base type.
		/// </summary>
		private readonly Dictionary<Object, Object> InnerDictionary = new Dictionary<Object, Object>();

		/// <summary>
		/// Sets an instance of a category to the instance Values dictionary.
		/// </summary>
		public void SetCategory<TCategory>(TCategory instance) where TCategory : class
		{
			// Replaces any earlier instance for this type; null may be stored and reads back as
			// not set.
			InnerDictionary[typeof(TCategory)] = instance;
		}

		/// <summary>
		/// Removes an instance of a category from the instance Values dictionary.
		/// </summary>
		public void RemoveCategory<TCategory>() where TCategory : class
		{
			InnerDictionary.Remove(typeof(TCategory));
		}

		/// <summary>
		/// Gets an instance of the specified category.
		/// </summary>
		/// <returns>The instance of the specified category. null if one has not been set for that type.</returns>
		public TCategory GetCategory<TCategory>() where TCategory : class
		{
			Object result;

			// An unset type gives null rather than throwing.
			if (!InnerDictionary.TryGetValue(typeof(TCategory), out result))
			{
				return default(TCategory);
			}

			return (TCategory) result;
		}
	}
}
