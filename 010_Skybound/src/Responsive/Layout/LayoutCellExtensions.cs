using System.Collections.Generic;

namespace Skybound.Responsive.Layout {
    public static class LayoutCellExtensions {
        /// <summary>
        /// Allows enumeration over the children of the specified layout cell.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<ILayoutCell> ChildCells(this ILayoutCell cell) {
            Require.NotNull(cell, "cell");
            var child = cell.FirstChildCell;
            while (child != null) {
                yield return child;
                child = child.NextCell;
            }
        }
    }
}
