namespace Skybound.Responsive {
	/// <summary>
	/// A control whose state follows a command; <see cref="CommandView.UpdateView"/> queries the
	/// command through <see cref="CommandResponder"/> and stores the result in
	/// <see cref="Command"/>.
	/// </summary>
	public interface ICommandView {
		string CommandName { get; }
		IResponder CommandResponder { get; }
		Command Command { get; set; }
	}
}
