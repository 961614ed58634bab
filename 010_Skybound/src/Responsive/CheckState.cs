namespace Skybound.Responsive {
	/// <summary>
	/// The check mark state of a command, button or menu item. Off/Clear and On/Set are other names
	/// for Unchecked and Checked, and Mixed for Indeterminate.
	/// </summary>
	public enum CheckState {
		Unchecked,
		Checked,
		Indeterminate,

		Off = Unchecked,
		Clear = Unchecked,
		On = Checked,
		Set = Checked,
		Mixed = Indeterminate,
	}
}
