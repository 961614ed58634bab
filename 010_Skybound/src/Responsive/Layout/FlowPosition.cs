/*
 * Places cells one after another along a line that wraps at the far edge of the layout area, in
 * one of four directions, and works out how much room such a run needs. The bounds pass carries a
 * flow origin and a growing flow area from sibling to sibling in LayoutState. When a cell would
 * overrun the edge, the flow area restarts on a new line or column. The size pass reads the same
 * cell's bounds request to learn each line's extent. If that request has no state yet, the size
 * pass falls back to adding sizes up. FlowSizeDirection records which direction wrote the flow
 * state, and any other value starts a fresh run.
 */
using System.Linq;

namespace Skybound.Responsive.Layout {
    public sealed class FlowPosition : AbstractLayoutPosition {
        /// <summary>
        /// The constructor is private, so these four shared instances, differing only in direction,
        /// are the only flow positions.
        /// </summary>
        public static readonly FlowPosition TopLeftToRight = new FlowPosition(FlowDirection.TopLeftToRight);
        public static readonly FlowPosition LeftTopToBottom = new FlowPosition(FlowDirection.LeftTopToBottom);
        public static readonly FlowPosition RightTopToBottom = new FlowPosition(FlowDirection.RightTopToBottom);
        public static readonly FlowPosition BottomLeftToRight = new FlowPosition(FlowDirection.BottomLeftToRight);

        /// <summary>
        /// Keys for values carried between siblings in LayoutState: TotalSize is the fallback
        /// running sum, the Wrapping keys describe the current run, and FlowSizeDirection names the
        /// direction that wrote them.
        /// </summary>
        public static readonly LayoutState.Property<Size32> TotalSize = new LayoutState.Property<Size32>("TotalSize");
        public static readonly LayoutState.Property<Size32> WrappingSizeOfSiblings = new LayoutState.Property<Size32>("WrappingSizeOfSiblings");
        public static readonly LayoutState.Property<Size32> WrappingFlowSize = new LayoutState.Property<Size32>("WrappingFlowSize");
        public static readonly LayoutState.Property<FlowDirection> FlowSizeDirection = new LayoutState.Property<FlowDirection>("FlowSizeDirection");
        public static readonly LayoutState.Property<Point32> WrappingFlowOrigin = new LayoutState.Property<Point32>("WrappingFlowOrigin");
        public static readonly LayoutState.Property<Rect32> WrappingFlowArea = new LayoutState.Property<Rect32>("WrappingFlowArea");

        private readonly FlowDirection _Direction;

        private FlowPosition(FlowDirection direction) {
            _Direction = direction;
        }

        public FlowDirection Direction { get { return _Direction; } }

        public override LayoutSizeRequest GetSizeRequest(ILayoutSizeInput sizeInput) {
            var siblingRequest = sizeInput.GetBoundsRequest(sizeInput.LayoutCell);
            // An empty state means the cell has no usable bounds request yet; the size is then the
            // base request and TotalSize adds it to the incoming running total.
            if (siblingRequest.FollowingSiblingState.IsEmpty) {
                var sizeRequest = base.GetSizeRequest(sizeInput);
                var sizeState = sizeRequest.State.SetValueCopy(
                    TotalSize,
                    sizeInput.FollowingSiblingState.GetValue(TotalSize) + sizeRequest.Size
                );
                return new LayoutSizeRequest(sizeRequest.Size, sizeState);
            }
            var req = sizeInput.GetSizeRequest(sizeInput.LayoutCell);

            var sizeOfSiblings = sizeInput.FollowingSiblingState.GetValue(LayoutState.SizeOfSiblings);
            var wrappingSizeOfSiblings = sizeInput.FollowingSiblingState.GetValue(WrappingSizeOfSiblings);
            // A run written by another direction, or no run at all (an unset value reads as -1),
            // has no wrapping part to take back, so the wrapping size restarts from empty.
            if (sizeInput.FollowingSiblingState.GetValue(FlowSizeDirection, () => (FlowDirection)(-1)) != Direction) {
                wrappingSizeOfSiblings = Size32.Empty;
            }
            // The run's old wrapping size is subtracted here and the updated maximum is added back
            // when the state is written, so a run counts once in SizeOfSiblings instead of once
            // per cell.
            var totalSize = sizeOfSiblings - wrappingSizeOfSiblings;

            var o = siblingRequest.FollowingSiblingState.GetValue(WrappingFlowOrigin);
            var flowArea = siblingRequest.FollowingSiblingState.GetValue(WrappingFlowArea);
            Size32 wrappingFlowSize;
            // If the next cell's flow area from the bounds pass does not contain this one's, the
            // line ends at this cell and its own flow area size becomes the line size; otherwise
            // the size carried in the incoming state is kept.
            if (!sizeInput.LayoutCell.NextCell.IfNotNull(next => sizeInput.GetBoundsRequest(next).FollowingSiblingState.GetValue(WrappingFlowArea)).Contains(flowArea)) {
                wrappingFlowSize = flowArea.Size;
            }
            else {
                wrappingFlowSize = sizeInput.FollowingSiblingState.GetValue(WrappingFlowSize);
            }

            // The extent runs from the origin to the far corner of the flow area in the direction
            // the flow grows; the wrapping size keeps the larger of it and its old value in each
            // dimension.
            switch (Direction) {
                case FlowDirection.TopLeftToRight:
                case FlowDirection.LeftTopToBottom: {
                    // Both directions grow right and down from the origin: origin (0,0) and flow
                    // area (0,20,100,30) have right-bottom (100,50), giving Size32(100,50).
                    var flowCellArea = flowArea.RightBottom - o;
                    wrappingSizeOfSiblings = Size32.Max(wrappingSizeOfSiblings, new Size32(flowCellArea));
                }
                break;

                case FlowDirection.BottomLeftToRight: {
                    // This direction grows upward from a bottom origin, so the height is measured
                    // from the flow area's top down to the origin's Y.
                    var flowCellArea = new Size32(flowArea.Right - o.X, o.Y - flowArea.Top);
                    wrappingSizeOfSiblings = Size32.Max(wrappingSizeOfSiblings, flowCellArea);
                }
                break;

                case FlowDirection.RightTopToBottom: {
                    // This direction grows left from a right-hand origin, so the width is measured
                    // from the flow area's left edge to the origin's X.
                    var flowCellArea = new Size32(o.X - flowArea.Left, flowArea.Bottom - o.Y);
                    wrappingSizeOfSiblings = Size32.Max(wrappingSizeOfSiblings, flowCellArea);
                }
                break;
            }

            var state = req.State
                .SetValueCopy(LayoutState.SizeOfSiblings, totalSize + wrappingSizeOfSiblings)
                .SetValueCopy(WrappingFlowSize, wrappingFlowSize)
                .SetValueCopy(FlowSizeDirection, Direction)
                .SetValueCopy(WrappingSizeOfSiblings, wrappingSizeOfSiblings)
            ;
            return new LayoutSizeRequest(req.Size, state);
        }

        public override LayoutBoundsRequest GetBoundsRequest(ILayoutBoundsInput boundsInput) {

            var requestedSize = boundsInput.LayoutCell.GetRequestedSize(boundsInput);
            var parameters = boundsInput.LayoutCell.Parameters;

            var layoutArea = boundsInput.State.GetValue(LayoutState.LayoutArea);
            var request = boundsInput.GetSizeRequest(boundsInput.LayoutCell);

            Point32 o;
            Rect32 flowArea;

            // A different or missing direction in the incoming state begins a new run: the origin
            // is the corner of the layout area this direction starts from, and the flow area is
            // empty there.
            if (boundsInput.State.GetValue(FlowSizeDirection, () => (FlowDirection)(-1)) != Direction) {
                switch (Direction) {
                    case FlowDirection.TopLeftToRight:
                        o = new Point32(layoutArea.Left, layoutArea.Top);
                        break;

                    case FlowDirection.BottomLeftToRight:
                        o = new Point32(layoutArea.Left, layoutArea.Bottom);
                        break;

                    case FlowDirection.LeftTopToBottom:
                        o = new Point32(layoutArea.Left, layoutArea.Top);
                        break;

                    case FlowDirection.RightTopToBottom:
                        o = new Point32(layoutArea.Right, layoutArea.Top);
                        break;

                    default:
                        throw new System.NotImplementedException();
                }
                flowArea = new Rect32(o, Size32.Empty);
            }
            else {
                flowArea = boundsInput.State.GetValue(WrappingFlowArea);
                o = boundsInput.State.GetValue(WrappingFlowOrigin);

                // A wrap happens only when the current line already holds something and this cell
                // would pass the layout area's edge. The new empty line starts below the line for
                // top-left, above it for bottom-left, and right or left of it for the two column
                // directions. Example: a 200-wide area, flow area (0,0,150,30) and a cell 80 wide
                // give 230 > 200, so the next line starts at (0,30).
                if (Direction == FlowDirection.TopLeftToRight && flowArea.Width > 0 && flowArea.Right + requestedSize.Width > layoutArea.Right) {
                    flowArea = new Rect32(layoutArea.Left, flowArea.Bottom, 0, 0);
                }
                else if (Direction == FlowDirection.BottomLeftToRight && flowArea.Width > 0 && flowArea.Right + requestedSize.Width > layoutArea.Right) {
                    flowArea = new Rect32(layoutArea.Left, flowArea.Top, 0, 0);
                }
                else if (Direction == FlowDirection.LeftTopToBottom && flowArea.Height > 0 && flowArea.Bottom + requestedSize.Height > layoutArea.Bottom) {
                    flowArea = new Rect32(flowArea.Right, layoutArea.Top, 0, 0);
                }
                else if (Direction == FlowDirection.RightTopToBottom && flowArea.Height > 0 && flowArea.Bottom + requestedSize.Height > layoutArea.Bottom) {
                    flowArea = new Rect32(flowArea.Left, layoutArea.Top, 0, 0);
                }
            }

            // The line size comes from the size pass; when none was recorded, the cell's own
            // requested size is used.
            var wrappingFlowSize = request.State.GetValue(WrappingFlowSize, () => requestedSize);
            switch (Direction) {
                case FlowDirection.TopLeftToRight:
                    // The flow area grows along the line by this cell, its depth is raised to the
                    // whole line's size, and the layout area's top moves below it so later
                    // siblings start after the flow.
                    flowArea.Width += requestedSize.Width;
                    flowArea.Height = System.Math.Max(flowArea.Height, wrappingFlowSize.Height);
                    layoutArea.Top = System.Math.Max(layoutArea.Top, flowArea.Bottom);
                    break;

                case FlowDirection.BottomLeftToRight:
                    flowArea.Width += requestedSize.Width;
                    // This direction grows upward, so extra height moves the top up rather than
                    // the bottom down, and the layout area's bottom is pulled in to meet the flow
                    // area.
                    if (wrappingFlowSize.Height > flowArea.Height) {
                        flowArea.Top -= wrappingFlowSize.Height - flowArea.Height;
                        layoutArea.Bottom = System.Math.Min(flowArea.Bottom, flowArea.Top);
                    }
                    break;

                case FlowDirection.LeftTopToBottom:
                    flowArea.Height += requestedSize.Height;
                    flowArea.Width = System.Math.Max(flowArea.Width, wrappingFlowSize.Width);
                    layoutArea.Left = System.Math.Max(layoutArea.Left, flowArea.Right);
                    break;

                case FlowDirection.RightTopToBottom:
                    flowArea.Height += requestedSize.Height;
                    // This direction grows leftward, so extra width moves the left edge, and the
                    // layout area's right edge is pulled in to meet it.
                    if (wrappingFlowSize.Width > flowArea.Width) {
                        flowArea.Left -= wrappingFlowSize.Width - flowArea.Width;
                        layoutArea.Right = System.Math.Min(flowArea.Right, flowArea.Left);
                    }
                    break;
            }

            // The cell's slot is the part just added at the end of the line, spanning the line's
            // full depth: flow area (0,0,150,30) after a 50-wide cell gives slot (100,0,50,30).
            Rect32 childFlowArea;
            switch (Direction) {
                case FlowDirection.TopLeftToRight:
                case FlowDirection.BottomLeftToRight:
                    childFlowArea = new Rect32(flowArea.Right - requestedSize.Width, flowArea.Top, requestedSize.Width, flowArea.Height);
                    break;

                case FlowDirection.LeftTopToBottom:
                case FlowDirection.RightTopToBottom:
                    childFlowArea = new Rect32(flowArea.Left, flowArea.Bottom - requestedSize.Height, flowArea.Width, requestedSize.Height);
                    break;

                default:
                    throw new System.NotImplementedException();
            }

            // The updated layout area, flow area and origin go to the next sibling so it can
            // continue or wrap the line.
            var state = boundsInput.State
                .SetValueCopy(LayoutState.LayoutArea, layoutArea)
                .SetValueCopy(FlowSizeDirection, Direction)
                .SetValueCopy(WrappingFlowArea, flowArea)
                .SetValueCopy(WrappingFlowOrigin, o)
            ;

            // Margin is taken from the slot before clipping, and children get a layout area at the
            // origin sized to the bounds less padding, so their coordinates are relative to this
            // cell.
            var bounds = childFlowArea.DeflateCopy(parameters.LayoutMargin);
            _ = bounds.LeftTop;
            bounds = ClipBounds(boundsInput, bounds);
            var childState = new LayoutState()
                .SetValueCopy(LayoutState.LayoutArea, new Rect32(Point32.Empty, bounds.Size).DeflateCopy(parameters.LayoutPadding))
                ;


            return new LayoutBoundsRequest(bounds, state, childState);
        }

    }
}
