using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective;

namespace Skybound.XApp
{
    /// <summary>
    /// Represents a grid of <see cref="XView"/> objects, with support for merged cells.
    /// </summary>
    public class XGridPanel : XView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XGridPanel"/> class.
        /// </summary>
        public XGridPanel()
        {
            // CellMap builds one 1x1 cell view at once, so the grid starts with one row and one
            // column.
            _Cells = new CellMap(this);
            CellViews.GetSelector().Subscribe(this.OnCellViewsRevision);
        }

        protected override bool UseProtectedViews
        {
            get { return true; }
        }        

        /// <summary>
        /// Gets or sets the number of rows in the grid.
        /// </summary>
        [System.ComponentModel.DefaultValue(1)]
        public int RowCount
        {
            get { return Cells.RowCount; }
            set { Cells.RowCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of columns in the grid.
        /// </summary>
        [System.ComponentModel.DefaultValue(1)]
        public int ColumnCount
        {
            get { return Cells.ColumnCount; }
            set { Cells.ColumnCount = value; }
        }

        /// <summary>
        /// The predicate admits only non-null views that have no parent visual yet.
        /// </summary>
        private readonly SelectableCollection<XView> _CellViews = new SelectableCollection<XView>(v => v != null && v.ParentVisual == null);

        /// <summary>
        /// Gets the collection of views added to the cells of the grid.
        /// </summary>
        public SelectableCollection<XView> CellViews
        {
            get
            {
                return _CellViews;
            }
        }

        private void OnCellViewsRevision(IRevisionEnumerator<XView> revisionEnumerator)
        {
            while (revisionEnumerator.MoveNext())
            {
                var rev = revisionEnumerator.GetRevision();
                if (rev.Operation == RevisionOperation.Insert)
                {
                    rev.Item.RowColumnChanged += CellView_RowColumnChanged;
                    var rc = rev.Item.RowColumn;
                    // Views whose row or column falls outside the grid are parked directly in
                    // Subviews until the grid grows to reach them.
                    if (rc.Row >= 0 && rc.Column >= 0 && rc.Row < RowCount && rc.Column < ColumnCount)
                    {
                        Cells[rc.Row, rc.Column].Subviews.Add(rev.Item);
                    }
                    else
                    {
                        Subviews.Add(rev.Item);
                    }
                }
                else
                {
                    rev.Item.RowColumnChanged -= CellView_RowColumnChanged;
                    // Removal detaches from whichever parent holds it, cell or grid, so both
                    // placements are covered.
                    rev.Item.ParentView.Subviews.Remove(rev.Item);
                }
            }
        }

        private void CellView_RowColumnChanged(object sender, EventArgs e)
        {
            var cellView = (sender as XView);

            // The view is detached first so re-adding it to a cell or to the grid never finds it
            // already parented.
            if (cellView.ParentView != null)
            {
                cellView.ParentView.Subviews.Remove(sender as XView);
            }
            var rc = cellView.RowColumn;
            if (rc.Row >= 0 && rc.Column >= 0 && rc.Row < RowCount && rc.Column < ColumnCount)
            {
                Cells[rc.Row, rc.Column].Subviews.Add(cellView);
            }
            else
            {
                Subviews.Add(cellView);
            }
        }

        private readonly CellMap _Cells;

        /// <summary>
        /// Gets a two-dimensional collection of views.
        /// </summary>
        public CellMap Cells
        {
            get { return _Cells; }
        }

        #region NonResizingColumns

        private BitArray NonResizingColumns;
        /// <summary>
        /// Gets a value indicating whether the specified column is non-resizing.
        /// </summary>
        /// <param name="column">The column index.</param>
        /// <returns> true if factory method should produce non-resizing views for the column </returns>
        public bool IsColumnNonResizing(int column)
        {
            // Columns never set, or outside the array, count as resizing; negative indexes are not
            // an error here.
            if (NonResizingColumns == null || column < 0 || column >= NonResizingColumns.Count)
            {
                return false;
            }
            return NonResizingColumns[column];
        }

        /// <summary>
        /// Sets which columns with the layout host should be non-resizing columns.
        /// This method must be called before any views have been added to the layout host,
        /// otherwise the behavior is undefined. This is because views have the option
        /// of structuring themselves differently according to whether they are place in a 
        /// non-resizable column.
        /// </summary>
        /// <param name="column">which column to set nonresizing</param>
        /// <param name="value"> true if factory method should produce non-resizing views</param>
        public void SetColumnNonResizing(int column, bool value)
        {
            Require.InRange(column, column >= 0, "column");
            if (NonResizingColumns == null)
            {
                // With no array yet, clearing a flag is a no-op, so the array is created only when
                // some column is marked.
                if (value == false)
                {
                    return;
                }
                NonResizingColumns = new BitArray(column + 1);
            }

            // A clear beyond the array length is skipped, since it would only grow the array to
            // store false.
            if (value || column < NonResizingColumns.Count)
            {
                // Grows to cover column, e.g. length 2 and column 4 gives length 5.
                NonResizingColumns.Length = Math.Max(NonResizingColumns.Length, column + 1);
                if (NonResizingColumns[column] != value)
                {
                    NonResizingColumns[column] = value;
                    // Columns outside the current grid only record the flag; cells made later pick
                    // it up through GetPositionForColumn.
                    if (column < ColumnCount)
                    {
                        var cellPosition = this.GetPositionForColumn(column, this.ColumnCount);
                        for (int r = 0; r < RowCount; r++)
                        {
                            this.Cells[r, column].Position = cellPosition;
                        }
                    }
                }
            }
        }

        private GridPosition GetPositionForColumn(int column, int columnCount)
        {
            bool nonResizing = this.IsColumnNonResizing(column);
            // The last column gets a LastCell variant; which variant depends only on its
            // non-resizing flag.
            if (column == columnCount - 1)
            {
                return nonResizing ? GridPosition.NonResizingLastCell : GridPosition.LastCell;
            }
            else
            {
                return nonResizing ? GridPosition.NonResizingCell : GridPosition.Cell;
            }
        }

        #endregion





        /// <summary>
        /// Provides a mapping of positions in a grid to views, with support for cells that
        /// span rows an columns.
        /// </summary>
		public class CellMap
		{
			/// <summary>
			/// Cells live in GridPanel.ProtectedViews in row-major order, index = row * ColumnCount
			/// + column.
			/// </summary>
			private readonly XGridPanel GridPanel;
			private int _RowCount;
			private int _ColumnCount;

			internal CellMap(XGridPanel gridPanel)
			{
				GridPanel = gridPanel;
				// Both counts start at zero, so this call adds one row of one cell through the
				// row-growth branch.
				SetRowColumnCount(1, 1);
			}

            /// <summary>
            /// Gets or sets the number of rows in the grid.
            /// </summary>
            public int RowCount 
			{
				get
				{
					return _RowCount;
				}

				set
				{
					if (value < 0)
					{
						throw new InvalidOperationException();
					} 
					if (_RowCount != value)
					{
						SetRowColumnCount(value, _ColumnCount);
					}
				}
			}


            /// <summary>
            /// Gets or sets the number of columns in the grid.
            /// </summary>
			public int ColumnCount
			{
				get
				{
					return _ColumnCount;
				}

				set
				{
					if (value < 0)
					{
						throw new InvalidOperationException();
					} 
					if (_ColumnCount != value)
					{
						SetRowColumnCount(_RowCount, value);
					}
				}
			}

			/// <summary>
			/// Rows are trimmed first, then columns changed, then rows added, so every step works
			/// on an up-to-date row-major list.
			/// </summary>
			private void SetRowColumnCount(int newRowCount, int newColumnCount)
			{
				int deltaRowCount = newRowCount - RowCount;
				int deltaColumnCount = newColumnCount - ColumnCount;

				// remove rows from bottom
				if (deltaRowCount < 0) 
				{
					// Everything from the first removed row onward, e.g. 3 rows of 4 cut to 2
					// starts at index 8.
					int removeIndex = newRowCount * ColumnCount;
					// Children of removed cells are collected before they are cleared and moved to
					// the grid itself, so no cell view is lost.
					var dvs = GridPanel
						.ProtectedViews
						.Skip(removeIndex)
						.SelectMany(r => r.Subviews)
						.ToList();
					foreach (var dv in GridPanel.ProtectedViews.Skip(removeIndex))
					{
						dv.Subviews.Clear();
					}
					GridPanel.Subviews.AddRange(dvs);
					GridPanel.ProtectedViews.RemoveRange(removeIndex, GridPanel.ProtectedViews.Count - removeIndex);
				}

				// remove columns from right
				if (deltaColumnCount < 0)
				{
					// Walks rows from the last cell back, so removals never shift indexes of rows
					// still to visit; ColumnCount is still the old count here.
					for (int i = GridPanel.ProtectedViews.Count - 1; i >= 0; i -= ColumnCount)
					{
						for (int j = deltaColumnCount; j < 0; j++)
						{
							// Removing at the same index repeatedly takes out the trailing cells
							// of this row, e.g. old 4, delta -2, i 7 removes index 6 twice.
							int n = i + deltaColumnCount + 1;
							var dv = GridPanel.ProtectedViews[n];
							if (dv.HasChildViews)
							{
								var sv = dv.Subviews.ToList();
								dv.Subviews.Clear();
								GridPanel.Subviews.AddRange(sv);
							}
							GridPanel.ProtectedViews.RemoveAt(n);
						}
						if (newColumnCount > 0)
						{
							// The cell now ending the row becomes a LastCell variant that follows
							// its non-resizing flag.
							GridPanel.ProtectedViews[i + deltaColumnCount].Position = GridPanel.GetPositionForColumn(newColumnCount - 1, newColumnCount);
						}
					}

				}
				else if (deltaColumnCount > 0)
				{
					for (int i = GridPanel.ProtectedViews.Count - 1; i >= 0; i -= ColumnCount)
					{
						if (ColumnCount > 0)
						{
							// The old last cell is given the position for its column under the new
							// count, so it stops being last.
							GridPanel.ProtectedViews[i].Position = GridPanel.GetPositionForColumn(ColumnCount - 1, newColumnCount);
						}
						for (int j = 0; j < deltaColumnCount; j++)
						{
							// New cells go after the row's old last cell, working backward so
							// earlier rows keep their indexes.
							GridPanel.ProtectedViews.Insert(i + j + 1, new XView()
							{
								Position = GridPanel.GetPositionForColumn(ColumnCount + j, newColumnCount)
							});
						}
					}
				}

				if (deltaRowCount > 0)
				{
					for (int i = 0; i < deltaRowCount; i++)
					{
						for (int col = 0; col < newColumnCount; col++)
						{
							// New rows append at the end, which is their row-major place since
							// columns are already at the new count.
							GridPanel.ProtectedViews.Add(new XView()
							{							
								Position = GridPanel.GetPositionForColumn(col, newColumnCount)
							});
						}
					}
				}

				// Counts are stored only after the list is rebuilt, because the steps above index
				// with the old counts.
				_RowCount = newRowCount;
				_ColumnCount = newColumnCount;

				foreach (var cellView in GridPanel.CellViews)
				{
					var rc = cellView.RowColumn;
					// Only views whose row or column was just added and now fits the grid move out
					// of the grid into their cell.
					if ((deltaRowCount > 0 && rc.Row >= newRowCount - deltaRowCount
						|| deltaColumnCount > 0 && rc.Column >= newColumnCount - deltaColumnCount)
						&& rc.Row >= 0 && rc.Column >= 0 && rc.Row < newRowCount && rc.Column < newColumnCount)
					{
						if (cellView.ParentView != null)
						{
							cellView.ParentView.Subviews.Remove(cellView);
						}
						this[rc.Row, rc.Column].Subviews.Add(cellView);
					}
				}
			}



            /// <summary>
            /// Gets a view for the specified cell.
            /// </summary>
            /// <param name="row">The row.</param>
            /// <param name="column">The column.</param>
            /// <returns></returns>
			public XView this[int row, int column] 
			{
				get
				{
					if (row < 0 || row >= RowCount)
					{
						throw new ArgumentOutOfRangeException("row");
					}
					if (column < 0 || column >= ColumnCount)
					{
						throw new ArgumentOutOfRangeException("column");
					}
					// Bounds are checked first, since an in-range flat index could still name a
					// cell in another row.
					return GridPanel.ProtectedViews[row * ColumnCount + column];
				}
			}
		}
    }

	/// <summary>
	/// Possibly identifies a view within a <see cref="XGridPanel"/>.
	/// </summary>
	public struct XRowColumn : IEquatable<XRowColumn>
	{
		/// <summary>
		/// Represents a row and column that do not refer to any views.
		/// </summary>
		public static readonly XRowColumn Empty;

        private readonly int _Row;
        private readonly int _Column;

		/// <summary>
		/// Initializes a new instance of the <see cref="XRowColumn"/> structure with the specified row and column indicies.
		/// </summary>
		/// <param name="row">The row index.</param>
		/// <param name="column">The column index.</param>
		public XRowColumn(int row, int column)
		{
			_Row = row;
			_Column = column;
        }    

        /// <summary>
		/// Gets the row index of the view, or <see langword="-1"/> if unknown.
		/// </summary>
        public int Row
        {
            get { return _Row ; }
        }

		/// <summary>
		/// Gets the column index of the view, or <see langword="-1"/> if unknown.
		/// </summary>
		public int Column
        {
            get { return _Column ; }
        }	

		/// <summary>
		/// Determines whether the specified <see cref="XRowColumn"/> instance is equal to another <see cref="XRowColumn"/> instance.
		/// </summary>
		/// <param name="other">The <see cref="XRowColumn"/> instance to compare to.</param>
		public bool Equals(XRowColumn other)
	    {
	        return this._Row == other._Row && this._Column == other._Column;
	    }

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
	    public override int GetHashCode()
	    {
	        // The column hash is shifted so that (1,2) and (2,1) do not cancel under XOR.
	        return typeof (XRowColumn).GetHashCode() ^
			    this._Row.GetHashCode() ^ (this._Column.GetHashCode() << 11);
	    }

		/// <summary>
		/// Determines whether the specified <see cref="T:System.Object"></see> is equal to the current <see cref="T:System.Object"></see>.
		/// </summary>
		/// <returns>
		/// true if the specified object is equal to the current object; otherwise, false.
		/// </returns>
		/// <param name="obj">The object to compare with the current object. </param>
	    public override bool Equals( object obj )
	    {
	        // Boxed values of other types, and null, compare unequal.
	        if ( !(obj is XRowColumn) ) return false;
	        else return this.Equals( (XRowColumn) obj );
	    }

		/// <summary>
		/// Determines whether two <see cref="XRowColumn"/> instances are equal.
		/// </summary>
		public static bool operator ==(XRowColumn a, XRowColumn b)
		{
			return a.Equals(b);
		}

		/// <summary>
		/// Determines whether two <see cref="XRowColumn"/> instances are not equal.
		/// </summary>
		public static bool operator!=(XRowColumn a, XRowColumn b)
		{
			return !a.Equals(b);
		}

		/// <summary>
		/// Returns a <see cref="System.String" /> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String" /> that represents this instance.
		/// </returns>
	    public override String ToString()
	    {
	        return "{Row=" + _Row + ",Column=" + _Column + "}";
	    }
	}
}
