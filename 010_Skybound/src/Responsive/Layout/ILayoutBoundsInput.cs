/*
 * Layout input for bounds requests, adding a layout state to the base input.
 */
namespace Skybound.Responsive.Layout {
	public interface ILayoutBoundsInput: ILayoutInput {
		LayoutState State { get; }
	}
}
