/*
 * Node in a layout tree, linked to its parent, first child and neighbouring siblings, carrying its
 * parameters, position and compressed and requested size queries.
 */
namespace Skybound.Responsive.Layout {
	public interface ILayoutCell {
		ILayoutPosition Position { get; }
		
		ILayoutCell ParentCell { get; }
		ILayoutCell FirstChildCell { get; }
		ILayoutCell NextCell { get; }
		ILayoutCell PreviousCell { get; }
		
		ILayoutParameters Parameters { get; }

		Size32 GetCompressedSize(ILayoutSizeInput input);
		Size32 GetRequestedSize(ILayoutBoundsInput input);
	}
}
