/*
 * Dialog outcomes: None, Cancel and OK take 0 to 2, Yes 4, No 8.
 */
namespace Skybound.Responsive.DocumentModel {
	public enum DocDialogResult {
		None, Cancel, OK, Yes = 4, No = 8
	}
}
