/*
 * Holds an immutable shortcut made of modifier flags plus either a Key or a typed character, and
 * renders it for display. Equality defers to ValueType's comparison of the fields, which lets the
 * struct serve as a dictionary key in KeyBindingManager. ToDisplayString builds either an OS X
 * form of symbols with no separators or a text form joined by plus signs.
 */
using System;
using System.ComponentModel;

namespace Skybound.Responsive {
	/// <summary>
	/// Represents a runtime or static key-binding object.
	/// </summary>
	public struct KeyEquivalent {

		private readonly KeyModifiers _Modifiers;
		private readonly Key _Key;
		private readonly char _KeyChar;

		/// <summary>
		/// Initializes an instance of the <see cref="KeyEquivalent"/> class.
		/// </summary>
		public KeyEquivalent(KeyModifiers modifiers, Key key) : this() {
			_Modifiers = modifiers;
			_Key = key;
		}
		/// <summary>
		/// Initializes an instance of the <see cref="KeyEquivalent"/> class.
		/// </summary>
		public KeyEquivalent(KeyModifiers modifiers, char keyChar) : this() {
			// The Key stays at its default; ToDisplayString shows the character whenever it is not
			// '\0'.
			_Modifiers = modifiers;
			_KeyChar = keyChar;
		}

		public KeyModifiers Modifiers { get { return _Modifiers; } }
		public Key Key { get { return _Key; } }
		public char KeyChar { get { return _KeyChar; } }

		public bool Equals(KeyEquivalent other) { return base.Equals(other); }
		public override int GetHashCode() { return base.GetHashCode(); }
		public override bool Equals(object obj) {
			return obj is KeyEquivalent && Equals((KeyEquivalent)obj);
		}
		public static bool operator ==(KeyEquivalent a, KeyEquivalent b) {
			return a.Equals(b);
		}
		public static bool operator !=(KeyEquivalent a, KeyEquivalent b) {
			return !a.Equals(b);
		}

		/// <summary>
		/// Gets a structure which represents no key equivalent.
		/// </summary>
		public static KeyEquivalent None { get { return new KeyEquivalent(); } }

		public override string ToString() {
			return ToDisplayString();
		}
		public string ToDisplayString() {
			// A default-constructed value equals None and displays as empty text.
			if(this == None) return "";
			// On OS X, symbols are shown with no separators, and a char-based shortcut is rendered
			// through its character.
			if(Platform.OS == PlatformOS.OSX) {
				// Character shortcuts are upper-cased and follow the modifier symbols directly.
				return OSXToShortcutString(Modifiers) + (_KeyChar != '\0' ? _KeyChar.ToString().ToUpperInvariant() : OSXToShortcutString(Key));
			}
			var s = "";
			// Flags here match on any shared bit and are written in the order Ctrl, Shift, Alt;
			// for example CtrlOrCmd|Shift with char 's' yields "Ctrl+Shift+S".
			if((_Modifiers & KeyModifiers.CtrlOrCmd) != 0)
				s = "Ctrl+";
			if((_Modifiers & KeyModifiers.Shift) != 0)
				s += "Shift+";
			if((_Modifiers & KeyModifiers.AltOrOpt) != 0)
				s += "Alt+";
			if(_KeyChar != '\0') {
				s += _KeyChar.ToString().ToUpperInvariant();
			}
			else {
				var ks = TypeDescriptor.GetConverter(typeof(KeyEquivalent)).ConvertToString(_Key);
				if(_Key == Key.Delete)
					ks = "Del";
				// A key whose text is a plus sign is wrapped in parentheses so it does not read as
				// another separator.
				if(ks == "+")
					s += "(+)";
				else
					s += ks;
			}
			return s;
		}
		private static string OSXToShortcutString(Key key) {
			switch(key) {
				case Key.Escape: return "\u238B";
				case Key.Tab: return "\u21E5";
				case Key.Enter: return "\u23CE";
				case Key.Backspace: return "\u232B";
				case Key.Delete: return "\u2326";
				case Key.Home: return "\u21F1";
				case Key.End: return "\u21F2";
				case Key.PageUp: return "\u21DE";
				case Key.PageDown: return "\u21DF";
				case Key.Up: return "\u2191";
				case Key.Down: return "\u2193";
				case Key.Left: return "\u2190";
				case Key.Right: return "\u2192";
			}
			// Keys without a symbol use their enum name.
			return key.ToString();
		}
		private static string OSXToShortcutString(KeyModifiers modifiers) {
			string s = "";
			// Each flag must match all of its bits here, and symbols are emitted in a fixed order:
			// OSXControl, Shift, AltOrOpt, CtrlOrCmd.
			if((modifiers & KeyModifiers.OSXControl) == KeyModifiers.OSXControl)
				s = "^";
			if((modifiers & KeyModifiers.Shift) == KeyModifiers.Shift)
				s += "\u21E7";
			if((modifiers & KeyModifiers.AltOrOpt) == KeyModifiers.AltOrOpt)
				s += "\u2325";
			if((modifiers & KeyModifiers.CtrlOrCmd) == KeyModifiers.CtrlOrCmd)
				s += "\u2318";
			return s;
		}

	}

}
