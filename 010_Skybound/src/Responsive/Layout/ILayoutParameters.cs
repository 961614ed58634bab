/*
 * Per-cell layout settings: margin and padding, minimum and maximum sizes for size and bounds
 * requests, a no-resize flag, bounds alignment and a two-pass layout option.
 */
namespace Skybound.Responsive.Layout {
	public interface ILayoutParameters {
		Padding32 LayoutMargin { get; }
		Padding32 LayoutPadding { get; }
		
		Size32 SizeRequestMaximum { get; }
		Size32 SizeRequestMinimum { get; }
		
		Size32 BoundsRequestMinimum { get; }
		Size32 BoundsRequestMaximum { get; }
		bool BoundsRequestNoResize { get; }
		RectAlignment BoundsRequestAlignment { get; }
		
		bool UseTwoPassLayout { get; }
	}
}
