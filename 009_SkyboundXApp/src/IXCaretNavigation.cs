/*
 * Moves a caret to a flagged location and point, and reports both.
 */
using Skybound.Responsive;

namespace Skybound.XApp
{
	public interface IXCaretNavigation
	{
		void MoveCaretTo(XCaretFlags location, Point32 navigationPoint);
		Point32 NavigationPoint { get; }
		XCaretFlags CaretFlags { get; }
	}
}
