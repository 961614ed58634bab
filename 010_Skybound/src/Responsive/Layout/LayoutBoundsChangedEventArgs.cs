using System;
using System.Collections.Generic;

namespace Skybound.Responsive.Layout
{
	/// <summary>
	///  Specifies event arguments containing the new bounds of cells
	///  in a layout arrangement.
	/// </summary>
	public class LayoutBoundsChangedEventArgs : EventArgs
	{
		/// <summary>
		/// The list is kept as given, not copied, so later changes by the caller show through
		/// CellBounds.
		/// </summary>
		public LayoutBoundsChangedEventArgs ( IList<KeyValuePair<ILayoutCell, Rect32>> cellBounds )
		{
			this.CellBounds = cellBounds;
		}
		
		/// <summary>
		///  Gets a list specifying the bounds of cells in the layout.
		/// </summary>
		public IList<KeyValuePair<ILayoutCell, Rect32>> CellBounds { get; private set; }
	}
}
