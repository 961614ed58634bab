/*
 * Arranges cells in rows of columns, where each column is as wide as its widest cell and each row
 * as tall as its tallest. The size pass carries column widths, a per-column non-resizing flag, the
 * current row height and a column index in LayoutState. The index restarts at the cell marked
 * last, so columns count back from a row's end. The bounds pass takes the final widths from the
 * size request once, stretches resizable columns to fill the layout area and places each cell
 * after the columns before it. On a row's last cell it moves the layout area down by the row
 * height.
 */
using System.Linq;

namespace Skybound.Responsive.Layout {
    public sealed class GridPosition : AbstractLayoutPosition {
        /// <summary>
        /// Keys for values carried between grid cells in LayoutState; widths and flags are indexed
        /// from the row's last cell backward.
        /// </summary>
        public static readonly LayoutState.Property<int[]> ColumnWidthsProperty = new LayoutState.Property<int[]>("ColumnWidths");
        public static readonly LayoutState.Property<int[]> NonResizingColumnFlagProperty = new LayoutState.Property<int[]>("NonResizingColumnFlagProperty");
        public static readonly LayoutState.Property<int> ColumnIndexProperty = new LayoutState.Property<int>("ReverseColumnIndex");
        public static readonly LayoutState.Property<int> RowHeightProperty = new LayoutState.Property<int>("RowHeight");

        /// <summary>
        /// The private constructor limits grid positions to these four shared combinations of
        /// last-in-row and non-resizing, all with span 1.
        /// </summary>
        private static readonly GridPosition _Cell = new GridPosition(1, false, false);
        private static readonly GridPosition _NonResizingCell = new GridPosition(1, false, true);
        private static readonly GridPosition _LastCell = new GridPosition(1, true, false);
        private static readonly GridPosition _NonResizingLastCell = new GridPosition(1, true, true);

        public static GridPosition Cell { get { return _Cell; } }
        public static GridPosition NonResizingCell { get { return _NonResizingCell; } }
        public static GridPosition LastCell { get { return _LastCell; } }
        public static GridPosition NonResizingLastCell { get { return _NonResizingLastCell; } }

        private readonly int _Span;
        private readonly bool _IsLast;
        private readonly bool _IsNonResizing;

        private GridPosition(int span, bool last, bool isFixedWidth) {
            _Span = span;
            _IsLast = last;
            _IsNonResizing = isFixedWidth;
        }

        private int Span { get { return _Span; } }
        public bool IsLast { get { return _IsLast; } }
        public bool IsNonResizing { get { return _IsNonResizing; } }

        public override LayoutSizeRequest GetSizeRequest(ILayoutSizeInput sizeInput) {
            var req = base.GetSizeRequest(sizeInput);
            var size = req.Size;
            var state = req.State;

            var sizeOfSiblings = state.GetValue(LayoutState.SizeOfSiblings);
            // The last cell of a row starts a fresh row at height 0 and column 0; any other cell
            // continues from the incoming row height and index.
            var lastRowHeight = IsLast ? 0 : state.GetValue(RowHeightProperty);
            var index = IsLast ? 0 : state.GetValue(ColumnIndexProperty);

            // The row's current contribution, the total of all column widths and the row height,
            // is taken out of SizeOfSiblings so the updated row can be added back in its place.
            var oldRowSize = new Size32(state.EnumerateValues(ColumnWidthsProperty).Sum(), lastRowHeight);
            var columnsLength = state.GetValueLength(ColumnWidthsProperty);

            var remainingSiblingsSize = sizeOfSiblings - oldRowSize;

            // The length test comes first, so GetValueElement is read only for an existing column.
            // Example: widths [50,80], index 1 and a cell 100 wide add 20 to the row width and
            // store [50,100].
            if (columnsLength <= index || size.Width > state.GetValueElement(ColumnWidthsProperty, index)) {
                var columnWidths = state.GetValue(ColumnWidthsProperty);
                // A missing or too-short array is grown to index + 1 with zeroes, so the widening
                // below starts from 0.
                if (columnWidths == null) {
                    columnWidths = new int[index + 1];
                }
                else if (columnWidths.Length <= index) {
                    System.Array.Resize(ref columnWidths, index + 1);
                }

                oldRowSize.Width += size.Width - columnWidths[index];
                columnWidths[index] = size.Width;
                state = state.SetValueCopy(ColumnWidthsProperty, columnWidths);
            }
            // A column is flagged non-resizing once any of its cells is, and the state is
            // rewritten only when the flag first changes.
            if (IsNonResizing) {
                var nonResizingFlags = state.GetValue(NonResizingColumnFlagProperty);
                if (nonResizingFlags == null) {
                    nonResizingFlags = new int[index + 1];
                }
                else if (nonResizingFlags.Length <= (index)) {
                    System.Array.Resize(ref nonResizingFlags, (index) + 1);
                }

                if (nonResizingFlags[index] == 0) {
                    nonResizingFlags[index] = 1;
                    state = state.SetValueCopy(NonResizingColumnFlagProperty, nonResizingFlags);
                }
            }
            // The row height becomes the tallest cell so far, and the index advances so the next
            // cell takes the next column.
            lastRowHeight = System.Math.Max(lastRowHeight, size.Height);
            var newRowSize = new Size32(oldRowSize.Width, lastRowHeight);
            var newSizeOfSiblings = state.SetValueCopy(LayoutState.SizeOfSiblings, remainingSiblingsSize + newRowSize);
            var newLastRowHeightState = newSizeOfSiblings.SetValueCopy(RowHeightProperty, lastRowHeight);
            var newState = newLastRowHeightState.SetValueCopy(ColumnIndexProperty, index + 1);

            return new LayoutSizeRequest(size, newState);
        }

        public override LayoutBoundsRequest GetBoundsRequest(ILayoutBoundsInput boundsInput) {
            var layoutArea = boundsInput.State.GetValue(LayoutState.LayoutArea);
            var parameters = boundsInput.LayoutCell.Parameters;
            var request = boundsInput.GetSizeRequest(boundsInput.LayoutCell);

            int[] columnWidths;
            // Only a cell whose incoming bounds state lacks column widths computes them, from its
            // size request, and stores them for the cells after it.
            if (!boundsInput.State.HasValue(ColumnWidthsProperty)) {
                columnWidths = request.State.GetValue(ColumnWidthsProperty);

                // Fixed columns are subtracted first, so only resizable columns share the layout
                // width.
                var remainingSpace = layoutArea.Width;
                var nonResizingFlags = request.State.GetValue(NonResizingColumnFlagProperty);
                if (nonResizingFlags != null) {
                    for (int i = 0; i < nonResizingFlags.Length; i++) {
                        if (nonResizingFlags[i] != 0) {
                            remainingSpace -= columnWidths[i];
                        }
                    }
                }

                // Columns only stretch and never shrink, and each scaled width is truncated.
                // Example: widths [40,60] in a 200-wide area give a multiplier of 2, so column 1
                // becomes 120 and column 0 takes the remaining 80.
                var widthMult = (double)layoutArea.Width / columnWidths.Sum();
                if (widthMult > 1) {
                    for (int i = 1; i < columnWidths.Length; i++) {
                        if (nonResizingFlags == null || i >= nonResizingFlags.Length || nonResizingFlags[i] == 0) {
                            int w = (int)(columnWidths[i] * widthMult) - columnWidths[i];
                            columnWidths[i] += w;
                            remainingSpace -= columnWidths[i];
                        }
                    }
                    // A resizable column 0 takes whatever width is left, so rounding down in the
                    // other columns never leaves a gap at the edge.
                    if (nonResizingFlags == null || nonResizingFlags[0] == 0) {
                        columnWidths[0] = remainingSpace;
                    }
                }
            }
            else {
                columnWidths = boundsInput.State.GetValue(ColumnWidthsProperty);
            }
            int lastRowHeight;
            // Once a row's last cell has cleared RowHeightProperty, the next cell reads the height
            // from its own size request, which holds the tallest of the cells counted up to it in
            // the size pass.
            if (!boundsInput.State.HasValue(RowHeightProperty)) {
                lastRowHeight = request.State.GetValue(RowHeightProperty);
            }
            else {
                lastRowHeight = boundsInput.State.GetValue(RowHeightProperty);
            }

            var index = request.State.GetValue(ColumnIndexProperty);

            // The stored index is one past this cell's column, so columnWidths[index - 1] is its
            // width and the columns skipped over come before it in the row. With widths [80,120],
            // a two-cell row puts its first cell (index 2) at x 0, 120 wide, and its last cell
            // (index 1) at x 120, 80 wide.
            Rect32 cell = new Rect32(layoutArea.X + columnWidths.Skip(index).Sum(), layoutArea.Y, columnWidths[index - 1], lastRowHeight);
            var bounds = cell.DeflateCopy(parameters.LayoutMargin);
            bounds = ClipBounds(boundsInput, bounds);
            var state = boundsInput.State
                .SetValueCopy(RowHeightProperty, lastRowHeight);
            // Widths are stored only by the cell that computed them.
            if (!boundsInput.State.HasValue(ColumnWidthsProperty)) {
                state = state.SetValueCopy(ColumnWidthsProperty, columnWidths);
            }
            var childState = new LayoutState()
                .SetValueCopy(LayoutState.LayoutArea, new Rect32(Point32.Empty, bounds.Size).DeflateCopy(parameters.LayoutPadding))
                ;

            // Ending a row moves the layout area down by the row height and clears the height, so
            // the next row uses its own.
            if (IsLast) {
                layoutArea.Top += lastRowHeight;
                state = state.SetValueCopy(LayoutState.LayoutArea, layoutArea);
                state = state.ResetValueCopy(RowHeightProperty);
            }

            return new LayoutBoundsRequest(bounds, state, childState);
        }

    }
}
