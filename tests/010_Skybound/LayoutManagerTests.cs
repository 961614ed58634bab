/*
 * Runs the layout manager over small trees of fixed-size cells and checks the bounds it reports. A
 * Cell links its children as siblings when it is built. Layout collects every bounds change the
 * manager raises after the root's position update. The tests place children by stack and by grid
 * positions inside a root with absolute bounds.
 */
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive.Layout;
using Xunit;

namespace Skybound.Tests.Base
{
	public class LayoutManagerTests
	{
		// A plain layout cell that asks for a fixed size; the toolkit's views play this part.
		private class Cell : ILayoutCell
		{
			/// <summary>
			/// Each child's parent, previous and next links are set here. Cells must therefore be
			/// built children first, as the nested constructor calls in the tests do.
			/// </summary>
			public Cell(ILayoutPosition position, Size32 size, params Cell[] children)
			{
				Position = position;
				Size = size;
				for (int i = 0; i < children.Length; i++)
				{
					children[i].ParentCell = this;
					children[i].PreviousCell = i > 0 ? children[i - 1] : null;
					children[i].NextCell = i + 1 < children.Length ? children[i + 1] : null;
				}
				FirstChildCell = children.FirstOrDefault();
			}

			public Size32 Size;
			public ILayoutPosition Position { get; }
			public ILayoutCell ParentCell { get; private set; }
			public ILayoutCell FirstChildCell { get; }
			public ILayoutCell NextCell { get; private set; }
			public ILayoutCell PreviousCell { get; private set; }
			public ILayoutParameters Parameters { get { return LayoutParameters.Default; } }
			/// <summary>
			/// The compressed size is the fixed Size. The requested size is whatever the input's
			/// size request reports for this cell.
			/// </summary>
			public Size32 GetCompressedSize(ILayoutSizeInput input) { return Size; }
			public Size32 GetRequestedSize(ILayoutBoundsInput input) { return input.GetSizeRequest(this).Size; }
		}

		private static Dictionary<ILayoutCell, Rect32> Layout(Cell root)
		{
			var bounds = new Dictionary<ILayoutCell, Rect32>();
			var manager = new LayoutManager(root);
			// Each reported pair overwrites any earlier bounds of the same cell, so the dictionary
			// ends with the last bounds raised for each one.
			manager.BoundsChanged += (s, e) => { foreach (var pair in e.CellBounds) bounds[pair.Key] = pair.Value; };
			// Announcing the root's position runs the layout. The handler is called within this
			// call, so the dictionary is filled by the time it returns.
			manager.OnPositionUpdated(root);
			return bounds;
		}

		[Fact]
		public void PlacesCellsByStackPosition()
		{
			Cell top, left, fill;
			var bounds = Layout(new Cell(new AbsolutePosition(0, 0, 100, 100), Size32.Empty,
				top = new Cell(StackPosition.Top, new Size32(10, 20)),
				left = new Cell(StackPosition.Left, new Size32(30, 5)),
				fill = new Cell(StackPosition.Fill, new Size32(1, 1))));

			// Top takes the full 100 width at its own height of 20. Left takes 30 across in the 80
			// left below it. Fill takes the remaining 70 by 80.
			Assert.Equal(new Rect32(0, 0, 100, 20), bounds[top]);
			Assert.Equal(new Rect32(0, 20, 30, 80), bounds[left]);
			Assert.Equal(new Rect32(30, 20, 70, 80), bounds[fill]);
		}

		[Fact]
		public void PlacesCellsByGridPosition()
		{
			Cell a, b, c, d;
			var bounds = Layout(new Cell(new AbsolutePosition(0, 0, 100, 100), Size32.Empty,
				a = new Cell(GridPosition.Cell, new Size32(20, 10)),
				b = new Cell(GridPosition.LastCell, new Size32(30, 15)),
				c = new Cell(GridPosition.Cell, new Size32(25, 5)),
				d = new Cell(GridPosition.LastCell, new Size32(10, 5))));

			// The 100 wide area stretches the columns (25 and 30 wide) by the same factor.
			Assert.Equal(new Rect32(0, 0, 45, 15), bounds[a]);
			// Row heights stay at their tallest cell (15, then 5), since only widths stretch. The
			// first column's 25 × 100 / 55 comes to 45, and the second column takes the remaining
			// 55.
			Assert.Equal(new Rect32(45, 0, 55, 15), bounds[b]);
			Assert.Equal(new Rect32(0, 15, 45, 5), bounds[c]);
			Assert.Equal(new Rect32(45, 15, 55, 5), bounds[d]);
		}

		[Fact]
		public void KeepsTheWidthOfANonResizingLastColumn()
		{
			Cell a, b;
			var bounds = Layout(new Cell(new AbsolutePosition(0, 0, 150, 100), Size32.Empty,
				a = new Cell(GridPosition.Cell, new Size32(20, 10)),
				b = new Cell(GridPosition.NonResizingLastCell, new Size32(30, 10))));

			// Only the resizable column (20 wide) stretches, by the factor 150 / 50.
			Assert.Equal(new Rect32(0, 0, 60, 10), bounds[a]);
			// The first column becomes 20 × 3 = 60, which puts the fixed 30-wide column at x 60.
			// The row's 150 width is not filled, because 60 + 30 = 90.
			Assert.Equal(new Rect32(60, 0, 30, 10), bounds[b]);
		}
	}
}
