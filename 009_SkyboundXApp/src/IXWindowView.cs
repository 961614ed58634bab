namespace Skybound.XApp
{
	/// <summary>
	/// A view that acts as a window's content: it holds the buttons triggered by Enter and Escape
	/// and the result the window closes with.
	/// </summary>
	public interface IXWindowView
	{
		IXDialogButton AcceptButton { get; set; }
		IXDialogButton CancelButton { get; set; }
		XDialogResult DialogResult { get; set; }
	}
}
