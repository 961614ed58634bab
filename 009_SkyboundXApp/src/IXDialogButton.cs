/*
 * A dialog button with its result, a programmatic click and a repaint.
 */
namespace Skybound.XApp
{
	public interface IXDialogButton
	{
		XDialogResult DialogResult { get; }
		bool PerformClick();
		void RequestRepaint();
	}
}
