/*
 * Lists the four flow directions a layout can use.
 */
namespace Skybound.Responsive.Layout {
	public enum FlowDirection {
		TopLeftToRight, LeftTopToBottom, RightTopToBottom, BottomLeftToRight
	}
}
