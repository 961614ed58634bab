/*
 * Adds a one-sided border to a stacked view by widening its padding through layout advice: scroll
 * views through edge padding, other views through layout padding. Each advice call recomputes the
 * padding from the view's stack position and BorderWidth and adds it to the padding from earlier
 * advice. The padded strip is what GetBorderRect returns and what change handlers repaint, and
 * GetBorderBrush picks the brush for the side that holds it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Skybound.Responsive;
using Skybound.Responsive.Layout;

namespace Skybound.XApp
{
	/// <summary>
	/// Provides a cell border around a XView.
	/// </summary>
	[SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Subclasses inject concrete types.")]
	public abstract class XStackBorderExtender : Extender<XView>
	{
		#region Protected Methods

		protected override void OnAttach()
		{
			base.OnAttach();

			// OnDetach repeats the same type test, so the handler attached here is the one it
			// removes.
			if (Source is XScrollView)
				(Source as XScrollView).EdgePaddingAdvice += XStackBorderExtender_EdgePaddingAdvice;
			else
				Source.LayoutPaddingAdvice += Source_LayoutPaddingAdvice;
		}

		protected override void OnDetach()
		{
			if (Source is XScrollView)
				(Source as XScrollView).EdgePaddingAdvice -= XStackBorderExtender_EdgePaddingAdvice;
			else
				Source.LayoutPaddingAdvice -= Source_LayoutPaddingAdvice;
		}

		[EventHandler]
		protected virtual void PositionUpdated(object sender, EventArgs e)
		{
			// Repaints just the border strip, then asks a scroll view to refresh its edge padding.
			Source.RequestRepaint(GetBorderRect());

			if (Source is XScrollView)
				(Source as XScrollView).UpdateEdgePadding();
		}

		[EventHandler]
		private void OffsetBoundsChanged(object sender, XBoundsChangedEventArgs e)
		{
			// Handles pure resizes: when the location is unchanged but the size differs, the old
			// and new border strips are both repainted, since a right or bottom strip moves with
			// the size.
			if (e.OldBounds.Location == Source.OffsetLocation)
				if (e.OldBounds.Size != Source.Size)
				{
					Source.RequestRepaint(GetBorderRect(e.OldBounds));
					Source.RequestRepaint(GetBorderRect(Source.OffsetBounds));
				}
		}

		Padding32 Source_LayoutPaddingAdvice(XView source, Func<XView, Padding32> proceed)
		{
			// Recomputes padding without invalidating, because this already runs inside the layout
			// the padding feeds; the border padding is then added to the padding from earlier
			// advice.
			SetBorderPadding(GetBorderPadding(), invalidate: false);

			return (proceed(source) + BorderPadding);
		}

		Padding32 XStackBorderExtender_EdgePaddingAdvice(XScrollView source, Func<XScrollView, Padding32> proceed)
		{
			SetBorderPadding(GetBorderPadding(), invalidate: false);

			return (proceed(source) + BorderPadding);
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Fallback brush for any side whose own brush is empty.
		/// </summary>
		Brush _BorderBrush = Brush.Black;

		public Brush BorderBrush
		{
			get { return _BorderBrush; }
			set
			{
				// Unlike the per-side setters, this one has no equality check and repaints on
				// every assignment.
				_BorderBrush = value;

				if (Source != null)
					Source.RequestRepaint(GetBorderRect());
			}
		}

		private Brush _BorderBrushTop;
		public Brush BorderBrushTop
		{
			get { return _BorderBrushTop; }
			set
			{
				if (_BorderBrushTop != value)
				{
					_BorderBrushTop = value;
					if (Source != null)
						Source.RequestRepaint(GetBorderRect());
				}
			}
		}

		private Brush _BorderBrushBottom;
		public Brush BorderBrushBottom
		{
			get { return _BorderBrushBottom; }
			set
			{
				if (_BorderBrushBottom != value)
				{
					_BorderBrushBottom = value;
					if (Source != null)
						Source.RequestRepaint(GetBorderRect());
				}
			}
		}

		private Brush _BorderBrushLeft;
		public Brush BorderBrushLeft
		{
			get { return _BorderBrushLeft; }
			set
			{
				if (_BorderBrushLeft != value)
				{
					_BorderBrushLeft = value;
					if (Source != null)
						Source.RequestRepaint(GetBorderRect());
				}
			}
		}

		private Brush _BorderBrushRight;
		public Brush BorderBrushRight
		{
			get { return _BorderBrushRight; }
			set
			{
				if (_BorderBrushRight != value)
				{
					_BorderBrushRight = value;
					if (Source != null)
						Source.RequestRepaint(GetBorderRect());
				}
			}
		}

		/// <summary>
		/// Only one side of this width is used, chosen in GetBorderPadding from the view's stack
		/// position.
		/// </summary>
		Padding32 _BorderWidth = 1;

		public Padding32 BorderWidth
		{
			get { return _BorderWidth; }
			set
			{
				if (_BorderWidth != value)
				{
					_BorderWidth = value;

					// While detached only the width is stored; the next advice call applies it.
					if (Source != null)
						SetBorderPadding(GetBorderPadding(), invalidate: true);
				}
			}
		}

		Padding32 _BorderPadding;

		public Padding32 BorderPadding
		{
			get { return _BorderPadding; }
		}

		private void SetBorderPadding(Padding32 borderPadding, bool invalidate)
		{
			// Stores only a real change and, when asked, re-lays out the view and repaints the new
			// border strip.
			if (_BorderPadding != borderPadding)
			{
				_BorderPadding = borderPadding;

				if (invalidate)
					if (Source != null)
					{
						Source.InvalidatePosition();
						Source.RequestRepaint(GetBorderRect());
					}
			}
		}

		private Padding32 GetBorderPadding()
		{
			if (Source != null)
			{
				// A border appears only when the view is the last cell or the next cell is
				// stack-positioned as well.
				var next = ((ILayoutCell)Source).NextCell;

				if ((next == null) || (next.Position is StackPosition))
				{
					// The border faces the rest of the stack and takes its width from the matching
					// side of BorderWidth, for example BorderWidth.Left for a right-docked view.
					if (Source.Position == StackPosition.Right)
						return new Padding32(BorderWidth.Left, 0, 0, 0);
					if (Source.Position == StackPosition.Bottom)
						return new Padding32(0, BorderWidth.Top, 0, 0);
					if (Source.Position == StackPosition.Left)
						return new Padding32(0, 0, BorderWidth.Right, 0);
					if (Source.Position == StackPosition.Top)
						return new Padding32(0, 0, 0, BorderWidth.Bottom);
				}
			}
			// A null source, a following cell without a stack position, or any other position
			// gives no border.
			return Padding32.Empty;
		}

		/// <summary>
		/// Gets the location and size (in terms of the Source view's local coordinate space) of the border.
		/// </summary>
		public Rect32 GetBorderRect()
		{
			// Requires an attached Source, since LocalBounds is read before the overload's null
			// check.
			return GetBorderRect(Source.LocalBounds);
		}

		Rect32 GetBorderRect(Rect32 localBounds)
		{
			if (Source != null)
			{
				// Uses the first non-zero side, as GetBorderPadding sets at most one. Example:
				// Right padding 2 on bounds 100 wide adds 98 to the left edge, leaving the
				// rightmost 2-pixel strip.
				if (BorderPadding.IsEmpty == false)
				{
					if (BorderPadding.Left != 0)
						return localBounds.SetWidthCopy(BorderPadding.Left);
					if (BorderPadding.Top != 0)
						return localBounds.SetHeightCopy(BorderPadding.Top);
					if (BorderPadding.Right != 0)
						return localBounds.AddLTRBCopy(localBounds.Width - BorderPadding.Right, 0, 0, 0);
					if (BorderPadding.Bottom != 0)
						return localBounds.AddLTRBCopy(0, localBounds.Height - BorderPadding.Bottom, 0, 0);
				}
			}
			return Rect32.Empty;
		}

		/// <summary>
		/// Gets a Brush specific to the current non-zero padding location.
		/// </summary>
		public Brush GetBorderBrush()
		{
			if (Source != null)
			{
				if (BorderPadding.IsEmpty == false)
				{
					// Each side uses its own brush when that brush is not empty, otherwise
					// BorderBrush.
					if (BorderPadding.Left != 0)
					{
						if (BorderBrushLeft.IsEmpty == false)
							return BorderBrushLeft;
						return BorderBrush;
					}
					if (BorderPadding.Top != 0)
					{
						if (BorderBrushTop.IsEmpty == false)
							return BorderBrushTop;
						return BorderBrush;
					}
					if (BorderPadding.Right != 0)
					{
						if (BorderBrushRight.IsEmpty == false)
							return BorderBrushRight;
						return BorderBrush;
					}
					if (BorderPadding.Bottom != 0)
					{
						if (BorderBrushBottom.IsEmpty == false)
							return BorderBrushBottom;
						return BorderBrush;
					}
				}
			}
			return BorderBrush;
		}

		#endregion
	}
}
