/*
 * Keeps two stores of category objects keyed by type, one for current and one for default. A
 * lookup of the current category falls back to the default, which is created with new() on first
 * use.
 */
namespace Skybound.XApp
{
	/// <summary>
	/// Represents a theme category.
	/// </summary>
	public abstract class XThemeCategory
	{
		//
		// Current
		//

		private static readonly XThemeCategoryTable CurrentCategories = new XThemeCategoryTable();

		/// <summary>
		/// Never returns null: a missing or null current entry falls back to GetDefault.
		/// </summary>
		public static TCategory GetCurrent<TCategory>() where TCategory : class, new()
		{
			var category = CurrentCategories.GetCategory<TCategory>();

			if (category == null)
			{
				category = GetDefault<TCategory>();
			}

			return category;
		}

		/// <summary>
		/// After removal, GetCurrent returns the default again.
		/// </summary>
		public static void RemoveCurrent<TCategory>() where TCategory : class
		{
			CurrentCategories.RemoveCategory<TCategory>();
		}

		/// <summary>
		/// Entries are keyed by the type argument, so SetCurrent&lt;Base&gt;(derived) is found by
		/// GetCurrent&lt;Base&gt;, not by GetCurrent&lt;Derived&gt;.
		/// </summary>
		public static void SetCurrent<TCategory>(TCategory category) where TCategory : class
		{
			CurrentCategories.SetCategory(category);
		}

		//
		// Default
		//

		private static readonly XThemeCategoryTable DefaultCategories = new XThemeCategoryTable();

		public static TCategory GetDefault<TCategory>() where TCategory : class, new()
		{
			var category = DefaultCategories.GetCategory<TCategory>();

			if (category == null)
			{
				DefaultCategories.SetCategory(category = new TCategory());
			}

			return category;
		}

		public static void RemoveDefault<TCategory>() where TCategory : class
		{
			DefaultCategories.RemoveCategory<TCategory>();
		}

		public static void SetDefault<TCategory>(TCategory category) where TCategory : class
		{
			DefaultCategories.SetCategory(category);
		}
	}
}
