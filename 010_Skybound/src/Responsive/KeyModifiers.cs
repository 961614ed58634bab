using System;

namespace Skybound.Responsive {
	/// <summary>
	/// The modifier keys held during a key or mouse event. The program's host is macOS, whose
	/// platform layer reports the Command key as Meta: Command, Super and CtrlOrCmd are that key,
	/// Option and AltOrOpt the Alt key, OSXControl the Control key, and Menu the Control key that
	/// turns a click into a context-menu click.
	/// </summary>
	[Flags]
	public enum KeyModifiers {
		None = 0,
		Shift = 1,
		Control = 2,
		Alt = 4,
		Meta = 8,

		Command = Meta,
		Super = Meta,
		CtrlOrCmd = Meta,
		Option = Alt,
		AltOrOpt = Alt,
		OSXControl = Control,
		Menu = Control,
	}
}
