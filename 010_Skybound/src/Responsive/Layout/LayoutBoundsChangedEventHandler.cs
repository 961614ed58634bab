/*
 * Delegate signature for handlers notified of layout bounds changes.
 */
namespace Skybound.Responsive.Layout {
	public delegate void LayoutBoundsChangedEventHandler(object sender, LayoutBoundsChangedEventArgs e);
}
