/*
 * Key event arguments that derive a KeyEquivalent, meaning modifiers plus a key or character, and
 * look up its KeyBinding on demand. Each event keeps the previous key event, which lets a key-up
 * report the equivalent of its matching key-down.
 */
using System;
using Skybound.Responsive;

namespace Skybound.XApp
{
	[Serializable]
	public class XKeyEventArgs : XReviewEventArgs
	{
		Key _Key;
		KeyModifiers _KeyModifiers;
		char _KeyChar;
		int _RepeatCount;

		KeyBinding? _KeyBinding;

		XKeyEventArgs _PreviousKeyEvent;

		public XKeyEventArgs(XView target, XEvent eventId, XEventPhase phase, Key key, KeyModifiers keyModifiers, char keyChar, int repeatCount, XKeyEventArgs previousKeyEvent) : base(target, eventId, phase)
		{
			_Key = key;
			_KeyModifiers = keyModifiers;
			_KeyChar = keyChar;
			_RepeatCount = repeatCount;
			_PreviousKeyEvent = previousKeyEvent;
		}

		public Key Key
		{
			get {return _Key;}
		}

		public KeyModifiers KeyModifiers
		{
			get {return _KeyModifiers;}
		}

		public char KeyChar
		{
			get {return _KeyChar;}
		}

		public int RepeatCount
		{
			get {return _RepeatCount;}
		}

		public bool SuppressTextInputEvent { get; set; }

		public KeyEquivalent KeyEquivalent
		{
			get
			{
				if (Event == XView.KeyDownEvent)
				{
					KeyModifiers modifiers = _KeyModifiers;

					switch (Key)
					{
						case Key.Shift:
							// A modifier key pressed alone doesn't count as modifying itself:
							// pressing Shift yields Key.Shift without the Shift flag.
							modifiers &= ~KeyModifiers.Shift;
							break;

						case Key.Alt:
							modifiers &= ~KeyModifiers.Alt;
							break;

						case Key.Control:
							modifiers &= ~KeyModifiers.Control;
							break;

						case Key.Super:
							modifiers &= ~KeyModifiers.Meta;
							break;
					}

					bool isKeyCharAlphaNumeric =
						_KeyChar == ' ' ||
						(_KeyChar >= '0' && _KeyChar <= '9') ||
						(_KeyChar >= 'a' && _KeyChar <= 'z') ||
						(_KeyChar >= 'A' && _KeyChar <= 'Z');

					// A defined key with a control or alphanumeric character is matched by key.
					// Otherwise a non-zero character is used, unless only Shift is held and the
					// character is alphanumeric; in every other case the default is returned.
					if (Enum.IsDefined(typeof(Key), Key) && (_KeyChar <= 31 || isKeyCharAlphaNumeric))
					{
						return new KeyEquivalent(modifiers, _Key);
					}
					else if (_KeyChar != 0 && !(_KeyModifiers == KeyModifiers.Shift && isKeyCharAlphaNumeric))
					{
						return new KeyEquivalent(modifiers, _KeyChar);
					}
				}
				else if (Event == XView.KeyUpEvent && this.PreviousKeyEvent != null && this.PreviousKeyEvent.Event == XView.KeyDownEvent && this.PreviousKeyEvent.Key == this.Key)
				{
					// A key-up right after the key-down of the same key reuses that key-down's
					// equivalent; any other key-up gets the default.
					return PreviousKeyEvent.KeyEquivalent;
				}
				
				return default(KeyEquivalent);
			}
		}

		public KeyBinding KeyBinding
		{
			get
			{
				// Looked up on first access and cached in the nullable field.
				if (!_KeyBinding.HasValue) _KeyBinding = KeyBindingManager.GetKeyBinding(this.KeyEquivalent);
				return _KeyBinding.Value;
			}
		}

		public XKeyEventArgs PreviousKeyEvent
		{
			get {return _PreviousKeyEvent;}
		}
	}
}
