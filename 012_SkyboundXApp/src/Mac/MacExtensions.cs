using System;

using AppKit;
using CoreGraphics;
using CoreText;
using Skybound.TextRendering;
using Skybound.Responsive;

namespace Skybound.XApp.Mac
{
	internal static class MacExtensions
	{
		#region Conversion Methods

		/// <summary>
		/// Casting to int truncates toward zero, so 10.9 becomes 10 and -0.5 becomes 0.
		/// </summary>
		public static Size32 ToSize32(this CGSize size)
		{
			return new Size32((int)size.Width, (int)size.Height);
		}

		public static Point32 ToPoint32(this CGPoint point)
		{
			return new Point32((int)point.X, (int)point.Y);
		}

		public static PointD ToPointD(this CGPoint point)
		{
			return new PointD(point.X, point.Y);
		}

		public static Rect32 ToRect32(this CGRect rect)
		{
			return new Rect32((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
		}

		public static CGSize ToCGSize(this Size32 size)
		{
			return new CGSize(size.Width, size.Height);
		}

		public static CGPoint ToCGPoint(this Point32 point)
		{
			return new CGPoint(point.X, point.Y);
		}

		public static CGPoint ToCGPoint(this PointD point)
		{
			return new CGPoint(point.X, point.Y);
		}

		public static CGRect ToCGRect(this Rect32 rect)
		{
			return new CGRect(rect.X, rect.Y, rect.Width, rect.Height);
		}

		/// <summary>
		/// Converts between bottom-left and top-left origins using the primary screen's bounds.
		/// </summary>
		public static CGPoint FlipY(this CGPoint pt)
		{
			return FlipY(pt, XScreen.Primary.Bounds.ToCGRect());
		}

		public static CGPoint FlipY(this CGPoint pt, CGRect within)
		{
			// Mirrors Y inside the given rectangle, e.g. within (0,0,100,800), Y 100 becomes 700.
			return new CGPoint(pt.X, within.Bottom - (pt.Y - within.Y));
		}

		public static CGRect FlipY(this CGRect rect)
		{
			return FlipY(rect, XScreen.Primary.Bounds.ToCGRect());
		}

		public static CGRect FlipY(this CGRect rect, CGRect within)
		{
			// The rectangle's height is subtracted so the opposite edge becomes the origin, e.g. Y
			// 100 with height 50 in an 800-high area gives 650.
			return new CGRect(rect.X, within.Bottom - (rect.Y - within.Y) - rect.Height, rect.Width, rect.Height);
		}

		#endregion Conversion Methods

		#region Cocoa Methods

		public static CGRect GetTopLeftRelativeFrame(this NSWindow window)
		{
			var frame = window.Frame;
			// Converts the window frame to a top-left origin measured from the primary screen's
			// height.
			return new CGRect(frame.X, XScreen.Primary.Bounds.Height - frame.Y - frame.Height, frame.Width, frame.Height);
		}

		public static CGPoint GetTopLeftRelativeOrigin(this NSWindow window)
		{
			var frame = window.Frame;
			return new CGPoint(frame.X, XScreen.Primary.Bounds.Height - frame.Y - frame.Height);
		}

		public static FontAttributes GetXFontAttributes(this NSFont font)
		{
			// Only name and size are carried; the two flags are always false here.
			return new FontAttributes(font.FontDescriptor.PostscriptName, (float)font.PointSize, false, false);
		}

		public static FontAttributes GetXFontAttributes(this CTFont font)
		{
			// Uses the full name, not the PostScript name used for NSFont.
			return new FontAttributes(font.FullName, (float)font.Size, false, false);
		}
		
		#endregion

		#region Keyboard Methods

		// Key Map - http://eastmanreference.com/complete-list-of-applescript-key-codes
		static readonly Key[] KeyMap = new[]
		{
			Key.A,			//	QWERTY Key A
			Key.S,			//	QWERTY Key S
			Key.D,			//	QWERTY Key D
			Key.F,			//	QWERTY Key F
			Key.H,			//	QWERTY Key H
			Key.G,			//	QWERTY Key G
			Key.Z,			//	QWERTY Key Z
			Key.X,			//	QWERTY Key X
			Key.C,			//	QWERTY Key C
			Key.V,			//	QWERTY Key V
			Key.Unknown,	//	Section Key (ISO Keyboards Only, Otherwise Unused)
			Key.B,			//	QWERTY Key B
			Key.Q,			//	QWERTY Key Q
			Key.W,			//	QWERTY Key W
			Key.E,			//	QWERTY Key E
			Key.R,			//	QWERTY Key R
			Key.Y,			//	QWERTY Key Y
			Key.T,			//	QWERTY Key T
			Key.D1,			//	1 and ! Key
			Key.D2,			//	2 and @ Key
			Key.D3,			//	3 and # Key
			Key.D4,			//	4 and $ Key
			Key.D6,			//	6 and ^ Key
			Key.D5,			//	5 and % Key
			Key.OemPlus,	//	= and + Key
			Key.D9,			//	9 and ( Key
			Key.D7,			//	7 and & Key
			Key.OemMinus,	//	- and _ Key
			Key.D8,			//	8 and * Key
			Key.D0,			//	0 and ) Key
			Key.Oem6,		//	] and } Key
			Key.O,			//	QWERTY Key O
			Key.U,			//	QWERTY Key U
			Key.Oem4,		//	[ and { Key
			Key.I,			//	QWERTY Key I
			Key.P,			//	QWERTY Key P
			Key.Enter,		//	Return Key
			Key.L,			//	QWERTY Key L
			Key.J,			//	QWERTY Key J
			Key.Oem7,		//	' and " Key
			Key.K,			//	QWERTY Key K
			Key.Oem1,		//	; and : Key
			Key.Oem102,		//	\ and | Key
			Key.Comma,		//	, and < Key
			Key.Oem2,		//	/ and ? Key
			Key.N,			//	QWERTY Key N
			Key.M,			//	QWERTY Key M
			Key.OemPeriod,	//	. and > Key
			Key.Tab,		//	Tab Key
			Key.Space,		//	Spacebar
			Key.Oemtilde,	//	` and ~ Key
			Key.Back,		//	Backspace Key
			Key.Unknown,	//	Unused
			Key.Escape,		//	Escape Key
			Key.RightWindows,//	Command Key (Right Side Only)
			Key.LeftWindows,//	Command Key (Left Side Only)
			Key.LeftShift,	//	Shift Key (Left Side Only)
			Key.Unknown,	//	CapsLock Key
			Key.LeftAlt,	//	Option Key (Left Side Only)
			Key.LeftControl,//	Control Key (Left Side Only)
			Key.RightShift,	//	Shift Key (Right Side Only)
			Key.RightAlt,	//	Option Key (Right Side Only)
			Key.RightControl,//	Control Key (Right Side Only)
			Key.Unknown,	//	Function Key
			Key.Unknown,	//	Function Key
			Key.NumPadDecimal,//	Decimal Key (Keypad)
			Key.Unknown,	//	Unused
			Key.NumPadMultiply,//	Multiply Key (Keypad)
			Key.Unknown,	//	Unused
			Key.NumPadPlus,	//	Add Key (Keypad)
			Key.Unknown,	//	Unused
			Key.Unknown,	//	Clear Key (Keypad)
			Key.Unknown,	//	Unused
			Key.Unknown,	//	Unused
			Key.Unknown,	//	Unused
			Key.NumPadDivide,//	Divide Key (Keypad)
			Key.Enter,		//	Enter Key (Keypad)
			Key.Unknown,	//	Unused
			Key.NumPadSubtract,	//	Subtract Key (Keypad)
			Key.Unknown,	//	Function Key
			Key.Unknown,	//	Function Key
			Key.Unknown,	//	Equals Key (Keypad)
			Key.NumPad0,	//	0 Key (Keypad)
			Key.NumPad1,	//	1 Key (Keypad)
			Key.NumPad2,	//	2 Key (Keypad)
			Key.NumPad3,	//	3 Key (Keypad)
			Key.NumPad4,	//	4 Key (Keypad)
			Key.NumPad5,	//	5 Key (Keypad)
			Key.NumPad6,	//	6 Key (Keypad)
			Key.NumPad7,	//	7 Key (Keypad)
			Key.Unknown,	//	Function Key
			Key.NumPad8,	//	8 Key (Keypad)
			Key.NumPad9,	//	9 Key (Keypad)
			Key.Unknown,	//	Unused
			Key.Unknown,	//	Unused
			Key.Unknown,	//	Unused
			Key.F5,			//	Function Key
			Key.F6,			//	Function Key
			Key.F7,			//	Function Key
			Key.F3,			//	Function Key
			Key.F8,			//	Function Key
			Key.F9,			//	Function Key
			Key.Unknown,	//	Unused
			Key.F11,		//	Function Key
			Key.Unknown,	//	Unused
			Key.F13,		//	Function Key
			Key.F16,		//	Function Key
			Key.Unknown,	//	Function Key
			Key.Unknown,	//	Unused
			Key.F10,		//	Function Key
			Key.Unknown,	//	Unused
			Key.F12,		//	Function Key
			Key.Unknown,	//	Unused
			Key.Unknown,	//	Function Key
			Key.Insert,		//	Help Key
			Key.Home,		//	Home Key
			Key.PageUp,		//	Page Up Key
			Key.Delete,		//	Forward Delete Key
			Key.F4,			//	Function Key
			Key.End,		//	End Key
			Key.F2,			//	Function Key
			Key.PageDown,	//	Page Down Key
			Key.F1,			//	Function Key
			Key.Left,		//	Left Arrow Key
			Key.Right,		//	Right Arrow Key
			Key.Down,		//	Down Arrow Key
			Key.Up,			//	Up Arrow Key
			Key.Unknown,	//	Unused
		};

		/// <summary>
		/// Indexes the table directly by virtual key code; the table has no bounds check, and codes
		/// past its end throw.
		/// </summary>
		public static Key ToXKey(this ushort key)
		{
			return KeyMap[key];
		}

		public static KeyModifiers ToKeyModifiers(this NSEventModifierMask mask)
		{
			var result = KeyModifiers.None;
			// Each flag is mapped separately; Command becomes Meta, and other native flags such as
			// Caps Lock are dropped.
			if ((mask & NSEventModifierMask.AlternateKeyMask) == NSEventModifierMask.AlternateKeyMask)
				result |= KeyModifiers.Alt;
			if ((mask & NSEventModifierMask.CommandKeyMask) == NSEventModifierMask.CommandKeyMask)
				result |= KeyModifiers.Meta;
			if ((mask & NSEventModifierMask.ControlKeyMask) == NSEventModifierMask.ControlKeyMask)
				result |= KeyModifiers.Control;
			if ((mask & NSEventModifierMask.ShiftKeyMask) == NSEventModifierMask.ShiftKeyMask)
				result |= KeyModifiers.Shift;
			return result;
		}

		public static NSEventModifierMask ToNSEventModifierMask(this KeyModifiers mask)
		{
			// The reverse mapping; a round trip keeps only Alt, Meta, Control and Shift.
			NSEventModifierMask result = 0;
			if ((mask & KeyModifiers.Alt) == KeyModifiers.Alt)
				result |= NSEventModifierMask.AlternateKeyMask;
			if ((mask & KeyModifiers.Meta) == KeyModifiers.Meta)
				result |= NSEventModifierMask.CommandKeyMask;
			if ((mask & KeyModifiers.Control) == KeyModifiers.Control)
				result |= NSEventModifierMask.ControlKeyMask;
			if ((mask & KeyModifiers.Shift) == KeyModifiers.Shift)
				result |= NSEventModifierMask.ShiftKeyMask;
			return result;
		}

		#endregion

		#region Drag & Drop Methods

		public static NSDragOperation ToNSDragOperation(this XDragEffects effects)
		{
			// Only Copy, Link and Move are mapped; other effects produce no operation.
			var operation = NSDragOperation.None;
			if ((effects & XDragEffects.Copy) == XDragEffects.Copy)
				operation |= NSDragOperation.Copy;
			if ((effects & XDragEffects.Link) == XDragEffects.Link)
				operation |= NSDragOperation.Link;
			if ((effects & XDragEffects.Move) == XDragEffects.Move)
				operation |= NSDragOperation.Move;
			return operation;
		}

		public static XDragEffects ToXDragEffects(this NSDragOperation operation)
		{
			// Other native operations are ignored, so None results when none of the three is
			// present.
			var effects = XDragEffects.None;
			if ((operation & NSDragOperation.Copy) == NSDragOperation.Copy)
				effects |= XDragEffects.Copy;
			if ((operation & NSDragOperation.Link) == NSDragOperation.Link)
				effects |= XDragEffects.Link;
			if ((operation & NSDragOperation.Move) == NSDragOperation.Move)
				effects |= XDragEffects.Move;
			return effects;
		}
		#endregion
	}
}
