using System;
using Skybound.Responsive;

namespace Skybound.XApp
{
	/// <summary>
	/// Represents the displayable state of a menu item for a menu bar, status bar, or popup menu.
	/// </summary>
	public struct XMenuItemDisplay
	{
		private readonly string _Text;
		private readonly bool _IsSeparator;
		private readonly bool _IsEnabled;
		private readonly bool _IsAlternate;
		private readonly CheckState _CheckState;
		private readonly KeyEquivalent _KeyEquivalent;

		/// <summary>
		/// Initializes a new instance of the <see cref="XMenuItemDisplay"/> structure.
		/// </summary>
		public XMenuItemDisplay(string text, bool isSeparator, bool isEnabled, bool isAlternate, CheckState checkState, KeyEquivalent keyEquivalent)
		{
			// The text is stored as given, including null; the Text property maps null to "".
			_Text = text;
			_IsSeparator = isSeparator;
			_IsEnabled = isEnabled;
			_IsAlternate = isAlternate;
			_CheckState = checkState;
			_KeyEquivalent = keyEquivalent;
		}

		/// <summary>
		/// Gets the text displayed by the item.
		/// </summary>
		public string Text { get { return _Text ?? ""; } }

		/// <summary>
		/// Gets the text displayed by the item, with mnemonic markup (a single '&amp;'-sign) removed.
		/// </summary>
		public string TextWithoutMnemonic { get { return Text.Replace("&&", "\uE001").Replace("&", "").Replace("\uE001", "&"); } }

		/// <summary>
		/// Gets a value indicating whether the item displays as a separator line.
		/// </summary>
		public bool IsSeparator { get { return _IsSeparator; } }

		/// <summary>
		/// Gets a value indicating whether the item can be selected.
		/// </summary>
		public bool IsEnabled { get { return _IsEnabled; } }

		/// <summary>
		/// Gets whether the menu item is the alternate item for another item in the menu.
		/// </summary>
		public bool IsAlternate { get { return _IsAlternate; } }

		/// <summary>
		/// Gets a value indicating the checked state of the item.
		/// </summary>
		public CheckState CheckState { get { return _CheckState; } }

		/// <summary>
		/// Gets a value indicating the platform recommended key(s) equivalent to selecting this item.
		/// </summary>
		public KeyEquivalent KeyEquivalent { get { return _KeyEquivalent; } }

		/// <summary>
		/// Determines equality of two <see cref="XMenuItemDisplay"/> instances.
		/// </summary>
		public bool Equals(XMenuItemDisplay other)
		{
			// An empty text is not equal to a null text here, because the raw fields are compared.
			return _Text == other._Text && _IsEnabled == other._IsEnabled && IsSeparator == other._IsSeparator && _IsAlternate == other._IsAlternate && _CheckState == other._CheckState && _KeyEquivalent == other._KeyEquivalent;
		}

		/// <summary>
		/// Serves as a hash function for the <see cref="XMenuItemDisplay"/>.
		/// </summary>
		public override int GetHashCode()
		{
			// IsAlternate is left out of the hash; that is consistent with Equals, since equal
			// values still produce equal hashes.
			return typeof(XMenuItemDisplay).GetHashCode() ^ (_Text ?? "").GetHashCode() ^ _IsSeparator.GetHashCode() ^ _IsEnabled.GetHashCode() ^ _CheckState.GetHashCode() ^ _KeyEquivalent.GetHashCode();
		}

		/// <summary>
		/// Determines equality of two <see cref="XMenuItemDisplay"/> instances.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is XMenuItemDisplay)) return false;
			return Equals((XMenuItemDisplay)obj);
		}

		/// <summary>
		/// Determines equality of two <see cref="XMenuItemDisplay"/> instances.
		/// </summary>
		public static bool operator ==(XMenuItemDisplay a, XMenuItemDisplay b)
		{
			return a.Equals(b);
		}

		/// <summary>
		/// Determines inequality of two <see cref="XMenuItemDisplay"/> instances.
		/// </summary>
		public static bool operator !=(XMenuItemDisplay a, XMenuItemDisplay b)
		{
			return !a.Equals(b);
		}
	}
}
