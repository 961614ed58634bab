/*
 * Requests fixed bounds for a layout cell. The stored rectangle is clipped by the base class
 * against the cell's bounds limits and alignment, and the clipped size together with the cell's
 * padding sets the new layout area.
 */
namespace Skybound.Responsive.Layout
{
	/// <summary>
	/// Describes a layout positioned absolutely relative to its awarded bounds.
	/// </summary>
	public sealed class AbsolutePosition : AbstractLayoutPosition
	{

		private readonly Rect32 _OffsetBounds;

		public AbsolutePosition(int x, int y, int width, int height)
			: this(new Rect32(x, y, width, height))
		{
		}

		public AbsolutePosition(Rect32 offsetBounds)
		{
			_OffsetBounds = offsetBounds;
		}

		public Rect32 OffsetBounds { get { return _OffsetBounds; } }

		public override LayoutBoundsRequest GetBoundsRequest(ILayoutBoundsInput boundsInput)
		{
			// When the cell's BoundsRequestNoResize is set, ClipBounds takes the size from the
			// cell's size request minus margin, not from this rectangle.
			var clippedBounds = ClipBounds(boundsInput, OffsetBounds);
			return new LayoutBoundsRequest(clippedBounds, boundsInput.State, LayoutState.WithLayoutAreaSize(clippedBounds.Size, boundsInput.LayoutCell.Parameters.LayoutPadding));
		}

	}

}
