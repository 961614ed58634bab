/*
 * Provides bit tests over XThemeFlags. Each Is or Has method reports whether all bits of one named
 * flag are set, and Without clears bits. They read the values that the renderers' ThemeFlags
 * getters build.
 */
namespace Skybound.XApp
{
	public static class XThemeFlagsExtensions
	{
		/// <summary>
		/// Clears every bit of remove and keeps the rest; for example, Hot | Pressed without
		/// Pressed leaves Hot. Bits of remove that were not set are ignored.
		/// </summary>
		public static XThemeFlags Without(this XThemeFlags flags, XThemeFlags remove)
		{
			return flags & ~remove;
		}

		/// <summary>
		/// Because the masked value is compared with the flag itself, a flag made of several bits
		/// tests true only when all of them are present.
		/// </summary>
		public static bool IsHot(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.Hot) == XThemeFlags.Hot);
		}

		public static bool IsPressed(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.Pressed) == XThemeFlags.Pressed);
		}

		public static bool IsFocused(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.Focused) == XThemeFlags.Focused);
		}

		public static bool IsSelected(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.Selected) == XThemeFlags.Selected);
		}

		public static bool IsDisabled(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.Disabled) == XThemeFlags.Disabled);
		}

		public static bool IsChecked(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.Checked) == XThemeFlags.Checked);
		}

		public static bool IsCheckedMixed(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.CheckedMixed) == XThemeFlags.CheckedMixed);
		}

		public static bool HasDropDownButton(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.DropDownButton) == XThemeFlags.DropDownButton);
		}

		public static bool IsDropDownButtonHot(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.DropDownButtonHot) == XThemeFlags.DropDownButtonHot);
		}

		public static bool IsDropDownButtonPressed(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.DropDownButtonPressed) == XThemeFlags.DropDownButtonPressed);
		}

		public static bool HasDropDownArrow(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.DropDownArrow) == XThemeFlags.DropDownArrow);
		}

		public static bool IsVertical(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.Vertical) == XThemeFlags.Vertical);
		}

		/// <summary>
		/// The button renderer sets First and Last when no neighbouring visible button shares its
		/// group name, so a lone button has both.
		/// </summary>
		public static bool IsFirst(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.First) == XThemeFlags.First);
		}

		public static bool IsLast(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.Last) == XThemeFlags.Last);
		}

		public static bool IsAcceptButton(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.AcceptButton) == XThemeFlags.AcceptButton);
		}

		/// <summary>
		/// SelectionTextEffectsForFlags checks this before IsFocused, so an inactive window
		/// overrides focus.
		/// </summary>
		public static bool IsWindowInactive(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.WindowInactive) == XThemeFlags.WindowInactive);
		}

		/// <summary>
		/// Set by the visual renderer when the current theme is named Dark.
		/// </summary>
		public static bool HasDarkBackground(this XThemeFlags flags)
		{
			return ((flags & XThemeFlags.DarkBackground) == XThemeFlags.DarkBackground);
		}
	}
}
