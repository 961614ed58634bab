/*
 * Docks a cell against one edge of the remaining layout area, centres it along one axis, or fills
 * the area, depending on its edge flags. The size pass splits SizeOfSiblings into a flow part and
 * a stack part. Docked cells add up along their axis in the flow part, and the stack part is the
 * extra cross size a cell needs beyond it; the two are summed back each time. The bounds pass cuts
 * an edge cell's strip off the layout area and hands the smaller area to the next sibling, while
 * centred and fill cells leave it unchanged.
 */
using System;
using System.Linq;

namespace Skybound.Responsive.Layout {
    public sealed class StackPosition : AbstractLayoutPosition {
        /// <summary>
        /// The private constructor limits stack positions to these seven shared instances.
        /// </summary>
        public static readonly StackPosition Top = new StackPosition(RectEdges.Top);
        public static readonly StackPosition Bottom = new StackPosition(RectEdges.Bottom);
        public static readonly StackPosition Left = new StackPosition(RectEdges.Left);
        public static readonly StackPosition Right = new StackPosition(RectEdges.Right);

        public static readonly StackPosition Fill = new StackPosition(RectEdges.All);

        public static readonly StackPosition FillHorizontal = new StackPosition(RectEdges.Top | RectEdges.Bottom);
        public static readonly StackPosition FillVertical = new StackPosition(RectEdges.Left | RectEdges.Right);

        private readonly RectEdges _Edge;

        private StackPosition(RectEdges edge) {
            _Edge = edge;
        }

        public RectEdges Edge { get { return _Edge; } }

        public override LayoutSizeRequest GetSizeRequest(ILayoutSizeInput sizeInput) {
            var req = base.GetSizeRequest(sizeInput);
            var size = req.Size;

            var siblingsSize = req.State.GetValue(LayoutState.SizeOfSiblings);
            var stackSize = req.State.GetValue(LayoutState.StackSizeOfSiblings);
            // Subtracting the stack part recovers the flow part built up by docked siblings.
            var flowSize = siblingsSize - stackSize;

            switch (Edge) {
                // Top and bottom cells add their height to the flow, and their width counts only
                // where it exceeds the flow width. Example: flow (30,0), stack (0,0) and a top
                // cell of (100,20) give flow (30,20), stack width 70 and siblings (100,20).
                case RectEdges.Top:
                case RectEdges.Bottom:
                    flowSize.Height += size.Height;
                    stackSize.Width = System.Math.Max(size.Width - flowSize.Width, stackSize.Width);
                    break;

                case RectEdges.Left:
                case RectEdges.Right:
                    flowSize.Width += size.Width;
                    stackSize.Height = System.Math.Max(size.Height - flowSize.Height, stackSize.Height);
                    break;

                // Centred and fill cells add nothing to the flow; they only raise the stack part
                // until the total fits their size.
                case RectEdges.Left | RectEdges.Right:
                case RectEdges.Top | RectEdges.Bottom:
                case RectEdges.All:
                    stackSize.Width = System.Math.Max(size.Width - flowSize.Width, stackSize.Width);
                    stackSize.Height = System.Math.Max(size.Height - flowSize.Height, stackSize.Height);
                    break;

                case RectEdges.Left | RectEdges.Top:
                    break;

                case RectEdges.Top | RectEdges.Right:
                    break;

                case RectEdges.Left | RectEdges.Top | RectEdges.Right:
                    break;

                case RectEdges.Left | RectEdges.Bottom:
                    break;
            }

            var modifiedState = req.State
                .SetValueCopy(LayoutState.SizeOfSiblings, flowSize + stackSize)
                .SetValueCopy(LayoutState.StackSizeOfSiblings, stackSize)
            ;
            return new LayoutSizeRequest(size, modifiedState);
        }

        public override LayoutBoundsRequest GetBoundsRequest(ILayoutBoundsInput boundsInput) {

            var requestedSize = boundsInput.LayoutCell.GetRequestedSize(boundsInput);
            var parameters = boundsInput.LayoutCell.Parameters;

            var layoutArea = boundsInput.State.GetValue(LayoutState.LayoutArea);

            Rect32 layoutBounds;
            switch (Edge) {
                // Top and Bottom take a full-width strip of the requested height and shrink the
                // layout area past it, so the next sibling starts beyond the strip.
                case RectEdges.Top:
                    layoutBounds = new Rect32(layoutArea.Left, layoutArea.Top, layoutArea.Width, requestedSize.Height);
                    layoutArea.Top = layoutBounds.Bottom;
                    break;

                case RectEdges.Bottom:
                    layoutBounds = new Rect32(layoutArea.Left, layoutArea.Bottom - requestedSize.Height, layoutArea.Width, requestedSize.Height);
                    layoutArea.Bottom = layoutBounds.Top;
                    break;

                // FillHorizontal centres a full-width strip vertically and leaves the layout area
                // as it was; with CenterY 50 and height 31, integer halving gives a strip from 35
                // to 66.
                case RectEdges.Top | RectEdges.Bottom:
                    layoutBounds = new Rect32(layoutArea.Left, layoutArea.CenterY - requestedSize.Height / 2, layoutArea.Width, requestedSize.Height);
                    break;

                case RectEdges.Left:
                    layoutBounds = new Rect32(layoutArea.Left, layoutArea.Top, requestedSize.Width, layoutArea.Height);
                    layoutArea.Left = layoutBounds.Right;
                    break;

                case RectEdges.Right:
                    layoutBounds = new Rect32(layoutArea.Right - requestedSize.Width, layoutArea.Top, requestedSize.Width, layoutArea.Height);
                    layoutArea.Right = layoutBounds.Left;
                    break;

                // FillVertical centres a full-height strip on CenterX in the same way.
                case RectEdges.Left | RectEdges.Right:
                    layoutBounds = new Rect32(layoutArea.CenterX - requestedSize.Width / 2, layoutArea.Top, requestedSize.Width, layoutArea.Height);
                    break;

                // Fill takes the whole layout area without reducing it.
                case RectEdges.All:
                    layoutBounds = new Rect32(layoutArea.Left, layoutArea.Top, layoutArea.Width, layoutArea.Height);
                    break;

                default:
                    throw new System.NotImplementedException();
            }

            // The reduced layout area goes to the next sibling.
            var state = boundsInput.State.SetValueCopy(LayoutState.LayoutArea, layoutArea);
            var bounds = layoutBounds.DeflateCopy(parameters.LayoutMargin);
            _ = bounds.LeftTop;
            bounds = ClipBounds(boundsInput, bounds);
            // Children get an area at the origin sized to the deflated and clipped bounds less
            // padding, so their coordinates are relative to this cell.
            var childState = new LayoutState()
                .SetValueCopy(LayoutState.LayoutArea, new Rect32(Point32.Empty, bounds.Size).DeflateCopy(parameters.LayoutPadding))
                ;

            return new LayoutBoundsRequest(bounds, state, childState);
        }


    }
}
