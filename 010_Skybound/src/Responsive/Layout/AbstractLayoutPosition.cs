using System.Linq;

namespace Skybound.Responsive.Layout
{
	/// <summary>
	/// Provides common behavior among implementations of <see cref="ILayoutPosition"/>.
	/// </summary>
	public abstract class AbstractLayoutPosition : ILayoutPosition
	{

		public abstract LayoutBoundsRequest GetBoundsRequest(ILayoutBoundsInput boundsInput);

		public virtual LayoutSizeRequest GetSizeRequest(ILayoutSizeInput sizeInput)
		{
			// Min/max are applied to the content size before margin is added, so limits exclude
			// the margin.
			var size = sizeInput.LayoutCell.GetCompressedSize(sizeInput);

			// Apply size request constraints before calculating margin
			size = Size32.Max(Size32.Min(sizeInput.LayoutCell.Parameters.SizeRequestMaximum, size), sizeInput.LayoutCell.Parameters.SizeRequestMinimum);

			// Apply margin
			size += sizeInput.LayoutCell.Parameters.LayoutMargin.Size;

			// Pass back an answer
			return new LayoutSizeRequest(size, sizeInput.FollowingSiblingState);
		}

		protected Rect32 ClipBounds(ILayoutBoundsInput boundsInput, Rect32 unclipped)
		{
			var parameters = boundsInput.LayoutCell.Parameters;
			var unclippedSize = unclipped.Size;
			if (parameters.BoundsRequestNoResize)
			{
				// With no-resize, the cell keeps its requested size minus margin and ignores the
				// offered rectangle's size.
				unclippedSize = boundsInput.GetSizeRequest(boundsInput.LayoutCell).Size - parameters.LayoutMargin.Size;
			}
			var min = parameters.BoundsRequestMinimum;
			var max = parameters.BoundsRequestMaximum;
			var size = Size32.Min(Size32.Max(min, unclippedSize), max);
			var bounds = new Rect32(unclipped.Location, size);

			// Compute location defaults
			if (size.Width < unclipped.Width || size.Height < unclipped.Height)
			{
				// Clip to the minimum, then use the request alignment
				bounds = unclipped.AlignCopy(Size32.Max(size, min), parameters.BoundsRequestAlignment);
			}
			if (size.Width > unclipped.Width || size.Height > unclipped.Height)
			{
				// Clip to the maximum, then use the request alignment
				bounds = unclipped.AlignCopy(Size32.Min(size, max), parameters.BoundsRequestAlignment);
			}

			return bounds;
		}

	}

}
