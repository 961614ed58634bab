using Skybound.Cairo;
using Skybound.Responsive;

namespace Skybound.XApp.Mac
{
	/// <summary>
	///	Implemented by controls that implement IXView, and want to process mouse input in a lower level way than XView.Mouse*() can provide.
	/// </summary>
	internal interface IXMouseEventProcessor
	{
		/// <param name="screenPoint">Point is mouse screen position.</param>
		/// <param name="held">Which buttons are held</param>
		bool ProcessMouseMove(Point32 screenPoint, XMouseButtons held);

		/// <param name="screenPoint">Point is mouse screen position.</param>
		/// <param name="pressed">Which buttons are pressed</param>
		bool ProcessMouseDown(Point32 screenPoint, XMouseButtons pressed);

		/// <param name="screenPoint">Point is mouse screen position.</param>
		/// <param name="released">Which buttons are released</param>
		bool ProcessMouseUp(Point32 screenPoint, XMouseButtons released);

		/// <param name="screenPoint">Point is mouse screen position.</param>
		/// <param name="scrollDistance">Vector gives distance to scroll.</param>
		bool ProcessMouseWheel(Point32 screenPoint, Point32 scrollDistance);

		/// <param name="keyModifiers">Current state of all modifier keys.</param>
		bool ProcessFlagsChanged(KeyModifiers keyModifiers);
	}
}
