/*
 * A dialog's accept and cancel buttons and its chosen result.
 */
namespace Skybound.XApp
{
	public interface IXDialogView
	{
		IXDialogButton AcceptButton { get; set; }
		IXDialogButton CancelButton { get; set; }
		XDialogResult DialogResult { get; set; }
	}
}
