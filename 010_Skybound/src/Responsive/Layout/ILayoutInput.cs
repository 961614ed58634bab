/*
 * Base layout input: the current cell plus per-cell size and bounds requests.
 */
namespace Skybound.Responsive.Layout {
	public interface ILayoutInput {
		ILayoutCell LayoutCell { get; }
		
		LayoutSizeRequest GetSizeRequest(ILayoutCell cell);
		LayoutBoundsRequest GetBoundsRequest(ILayoutCell cell);
	}
}
