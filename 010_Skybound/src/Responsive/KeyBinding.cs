namespace Skybound.Responsive {
	/// <summary>
	/// A keyboard action. Each name is the message that the action sends to the responder chain,
	/// and KeyBindingManager registers the default shortcuts declared on each member.
	/// </summary>
	public enum KeyBinding {
		None,
		[KeyEquivalentDefault(Key.Left)]
		MoveLeft,
		[KeyEquivalentDefault(Key.Right)]
		MoveRight,
		[KeyEquivalentDefault(Key.Up)]
		MoveUp,
		[KeyEquivalentDefault(Key.Down)]
		MoveDown,
		[KeyEquivalentDefault(Key.Left, KeyModifiers.Shift)]
		MoveLeftAndModifySelection,
		[KeyEquivalentDefault(Key.Right, KeyModifiers.Shift)]
		MoveRightAndModifySelection,
		[KeyEquivalentDefault(Key.Up, KeyModifiers.Shift)]
		MoveUpAndModifySelection,
		[KeyEquivalentDefault(Key.Down, KeyModifiers.Shift)]
		MoveDownAndModifySelection,
		[KeyEquivalentDefault(Key.Left, KeyModifiers.AltOrOpt)]
		MoveWordLeft,
		[KeyEquivalentDefault(Key.Right, KeyModifiers.AltOrOpt)]
		MoveWordRight,
		[KeyEquivalentDefault(Key.Left, KeyModifiers.AltOrOpt | KeyModifiers.Shift)]
		MoveWordLeftAndModifySelection,
		[KeyEquivalentDefault(Key.Right, KeyModifiers.AltOrOpt | KeyModifiers.Shift)]
		MoveWordRightAndModifySelection,
		[KeyEquivalentDefault(Key.Left, KeyModifiers.CtrlOrCmd)]
		MoveToBeginningOfLine,
		[KeyEquivalentDefault(Key.Right, KeyModifiers.CtrlOrCmd)]
		MoveToEndOfLine,
		[KeyEquivalentDefault(Key.Left, KeyModifiers.CtrlOrCmd | KeyModifiers.Shift)]
		MoveToBeginningOfLineAndModifySelection,
		[KeyEquivalentDefault(Key.Right, KeyModifiers.CtrlOrCmd | KeyModifiers.Shift)]
		MoveToEndOfLineAndModifySelection,
		[KeyEquivalentDefault(Key.Up, KeyModifiers.CtrlOrCmd)]
		[KeyEquivalentDefault(Key.Home)]
		MoveToBeginningOfDocument,
		[KeyEquivalentDefault(Key.Down, KeyModifiers.CtrlOrCmd)]
		[KeyEquivalentDefault(Key.End)]
		MoveToEndOfDocument,
		[KeyEquivalentDefault(Key.Up, KeyModifiers.CtrlOrCmd | KeyModifiers.Shift)]
		[KeyEquivalentDefault(Key.Home, KeyModifiers.Shift)]
		MoveToBeginningOfDocumentAndModifySelection,
		[KeyEquivalentDefault(Key.Down, KeyModifiers.CtrlOrCmd | KeyModifiers.Shift)]
		[KeyEquivalentDefault(Key.End, KeyModifiers.Shift)]
		MoveToEndOfDocumentAndModifySelection,
		[KeyEquivalentDefault(Key.PageUp)]
		PageUp,
		[KeyEquivalentDefault(Key.PageDown)]
		PageDown,
		[KeyEquivalentDefault(Key.PageUp, KeyModifiers.Shift)]
		PageUpAndModifySelection,
		[KeyEquivalentDefault(Key.PageDown, KeyModifiers.Shift)]
		PageDownAndModifySelection,
		[KeyEquivalentDefault(Key.Backspace)]
		DeleteBackward,
		[KeyEquivalentDefault(Key.Delete)]
		DeleteForward,
		[KeyEquivalentDefault(Key.Backspace, KeyModifiers.AltOrOpt)]
		DeleteWordBackward,
		[KeyEquivalentDefault(Key.Delete, KeyModifiers.AltOrOpt)]
		DeleteWordForward,
		[KeyEquivalentDefault(Key.Enter)]
		InsertNewline,
		[KeyEquivalentDefault(Key.Tab)]
		InsertTab,
		[KeyEquivalentDefault(Key.Tab, KeyModifiers.Shift)]
		InsertBacktab,
		[KeyEquivalentDefault(Key.Escape)]
		CancelOperation,
		[KeyEquivalentDefault(Key.A, KeyModifiers.CtrlOrCmd)]
		SelectAll,
		[KeyEquivalentDefault(Key.X, KeyModifiers.CtrlOrCmd)]
		Cut,
		[KeyEquivalentDefault(Key.C, KeyModifiers.CtrlOrCmd)]
		Copy,
		[KeyEquivalentDefault(Key.V, KeyModifiers.CtrlOrCmd)]
		Paste,
		[KeyEquivalentDefault(Key.Z, KeyModifiers.CtrlOrCmd)]
		Undo,
		[KeyEquivalentDefault(Key.Z, KeyModifiers.CtrlOrCmd | KeyModifiers.Shift)]
		Redo,
	}
}
