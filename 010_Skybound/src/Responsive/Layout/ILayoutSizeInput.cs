/*
 * Input for size requests, adding following-sibling and child layout states.
 */
namespace Skybound.Responsive.Layout {
	public interface ILayoutSizeInput: ILayoutInput {
		LayoutState FollowingSiblingState { get; }
		LayoutState ChildState { get; }
	}
}
