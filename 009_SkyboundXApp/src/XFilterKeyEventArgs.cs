/*
 * Carries a key event's identity, key, modifiers and character as read-only values, plus a
 * settable SuppressKeyEvent flag.
 */
using System;
using Skybound.Responsive;

namespace Skybound.XApp
{
	public class XFilterKeyEventArgs : EventArgs
	{
		public XFilterKeyEventArgs(XEvent keyEvent, Key key, KeyModifiers keyModifiers, char keyChar)
		{
			Event = keyEvent;
			Key = key;
			KeyModifiers = keyModifiers;
			KeyChar = keyChar;
		}

		public XEvent Event { get; private set; }
		public Key Key { get; private set; }
		public KeyModifiers KeyModifiers { get; private set; }
		public char KeyChar { get; private set; }

		public bool SuppressKeyEvent { get; set; }

		public override string ToString()
		{
			// Characters with code 31 or below print as '?', so control characters don't garble
			// the string.
			return "{" + Event + ", Key=" + Key + " KeyModifiers=" + KeyModifiers + " KeyChar='" + (KeyChar > 31 ? KeyChar.ToString() : "?") + "' SuppressKeyEvent=" + SuppressKeyEvent + "}";
		}
	}
}
