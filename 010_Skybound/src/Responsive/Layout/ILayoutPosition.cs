/*
 * Turns size or bounds input into the matching layout request.
 */
namespace Skybound.Responsive.Layout {
	public interface ILayoutPosition {
		LayoutSizeRequest GetSizeRequest(ILayoutSizeInput sizeInput);
		
		LayoutBoundsRequest GetBoundsRequest(ILayoutBoundsInput boundsInput);
	}
}
