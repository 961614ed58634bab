using System;
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive;

namespace Skybound.XApp
{
	/// <summary>
	/// Provides an optionally expandable child view.
	/// </summary>
    public class XExpandableView : XView
	{
		/// <summary>
		/// Created once in the constructor and never replaced, so the IsOpenChanged subscription
		/// there never needs moving.
		/// </summary>
		private readonly XDisclosureTriangle _DisclosureTriangle;
		private XLeftRightAlignment _DisclosureTriangleAlignment;
		private XView _ExpandableChild;
		/// <summary>
		/// Null means use the dialog font ascent; ShouldSerializeCollapsedHeight relies on this to
		/// tell explicit from default.
		/// </summary>
		private int? _CollapsedHeight;

		private static readonly object DisclosureTriangleAlignmentChangedEvent = new Object();
		private static readonly object ExpandableChildChangedEvent = new object();
		private static readonly Object CollapsedHeightChangedEvent = new Object();

        /// <summary>
        /// Initializes a new instance of the <see cref="XExpandableView" /> class.
        /// </summary>
		public XExpandableView()
        {
            _DisclosureTriangle = new XDisclosureTriangle();
            // Subscribing here keeps the child's Hidden state in step with the triangle from the
            // first toggle onward.
            _DisclosureTriangle.IsOpenChanged += DisclosureTriangle_IsOpenChanged;
            // Reserves room for the triangle on one side of the content; see
            // OnLayoutPaddingAdvice.
            LayoutPaddingAdvice += OnLayoutPaddingAdvice;
            Visuals.Add(DisclosureTriangle);
        }

		/// <summary>
		/// Gets the disclosure triangle view that spans the view.
		/// </summary>
		public XDisclosureTriangle DisclosureTriangle
		{
			get
			{
				return _DisclosureTriangle;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the bulk of the view is to the left or the right of the disclosure triangle.
		/// </summary>
		public XLeftRightAlignment DisclosureTriangleAlignment
		{
			get
			{
				return _DisclosureTriangleAlignment;
			}

			set
			{
				if (_DisclosureTriangleAlignment != value)
				{
					_DisclosureTriangleAlignment = value;
					// The closed triangle points away from the triangle's side: Left alignment
					// gives Right, anything else gives Left.
					_DisclosureTriangle.ClosedDirection = value == XLeftRightAlignment.Left ? Direction.Right : Direction.Left;
					InvalidatePosition();
					OnDisclosureTriangleAlignmentChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when the <see cref="DisclosureTriangleAlignment"/> property changes.
		/// </summary>
		public event EventHandler DisclosureTriangleAlignmentChanged
		{
			add
			{
				Events.AddHandler(DisclosureTriangleAlignmentChangedEvent, value);
			}

			remove
			{
				Events.RemoveHandler(DisclosureTriangleAlignmentChangedEvent, value);
			}
		}

		/// <summary>
		/// Raises the <see cref="DisclosureTriangleAlignmentChanged"/> event.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that provides the event data.</param>
		protected virtual void OnDisclosureTriangleAlignmentChanged(EventArgs e)
		{
			if (Events[DisclosureTriangleAlignmentChangedEvent] != null)
			{
				(Events[DisclosureTriangleAlignmentChangedEvent] as EventHandler).Invoke(this, e);
			}
		}

		private void DisclosureTriangle_IsOpenChanged(object sender, EventArgs e)
		{
			if (ExpandableChild != null)
			{
				// Only the child is hidden; the triangle itself stays visible, and the layout is
				// invalidated either way.
				ExpandableChild.Hidden = !DisclosureTriangle.IsOpen;
			}
			InvalidatePosition();
		}

		protected override bool UseProtectedViews
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Gets or sets the expandable child view, or <see langword="null"/> if the view has not <see cref="Subviews"/>.
		/// </summary>
		public XView ExpandableChild
		{
			get
			{
				return _ExpandableChild;
			}

			set
			{
				if (_ExpandableChild != value)
				{
					// A view that already has a parent is rejected, so a view cannot sit in two
					// trees at once.
					if (value != null && value.ParentView != null)
					{
						throw new InvalidOperationException();
					}
					// The old child leaves the protected views before the new one is added, so at
					// most one child is ever attached.
					if (_ExpandableChild != null)
					{
						ProtectedViews.Remove(_ExpandableChild);
					}
					_ExpandableChild = value;
					if (value != null)
					{
						ProtectedViews.Add(value);
					}
					OnExpandableChildChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when the <see cref="ExpandableChild"/> property changes.
		/// </summary>
		public event EventHandler ExpandableChildChanged
		{
			add
			{
				Events.AddHandler(ExpandableChildChangedEvent, value);
			}

			remove
			{
				Events.RemoveHandler(ExpandableChildChangedEvent, value);
			}
		}

		/// <summary>
		/// Raises the <see cref="ExpandableChildChanged"/> event.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> containing event data.</param>
		protected virtual void OnExpandableChildChanged(EventArgs e)
		{
			// Hidden is synced before handlers run, so they see the new child already matching the
			// open state.
			if (ExpandableChild != null)
			{
				ExpandableChild.Hidden = !DisclosureTriangle.IsOpen;
			}
			if (Events[ExpandableChildChangedEvent] != null)
			{
				(Events[ExpandableChildChangedEvent] as EventHandler).Invoke(this, e);
			}
		}

		/// <summary>
		/// Gets a channel that provides events about changes to the <see cref="ExpandableChild"/> property.
		/// </summary>
		/// <returns>The resulting <see cref="Skybound.Selective.IChannel{T}"/> channel.</returns>
		public Skybound.Selective.IChannel<XView> ExpandableChildChannel()
		{
			// The channel reads the current ExpandableChild and hooks ExpandableChildChanged to
			// learn of later changes.
			return Skybound.Selective.Channel.Create<XView>(()=> this.ExpandableChild, e => this.ExpandableChildChanged += e, e=>this.ExpandableChildChanged -= e);
		}

		/// <summary>
        /// Gets or sets the height of the view when the <see cref="IsOpen"/> property of the <see cref="DisclosureTriangle" /> is <see langword="false"/>.
		/// </summary>
		public int CollapsedHeight
		{
			get
			{
				// Ceiling rounds a fractional ascent up, e.g. 12.3 becomes 13, so the collapsed
				// row never cuts off text.
				return _CollapsedHeight ?? (int)Math.Ceiling(XPlatform.Current.DialogFont.GetFontFace().Metrics.Ascent);
			}

			set
			{
				SetCollapsedHeight(value, true);
			}
		}

		/// <summary>
		/// Occurs when the <see cref="CollapsedHeight"/> property changes.
		/// </summary>
		public event EventHandler CollapsedHeightChanged
		{
			add
			{
				Events.AddHandler(CollapsedHeightChangedEvent, value);
			}

			remove
			{
				Events.RemoveHandler(CollapsedHeightChangedEvent, value);
			}
		}

		/// <summary>
		/// Raises the <see cref="CollapsedHeightChanged"/> event.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> containing event data.</param>
		protected virtual void OnCollapsedHeightChanged(EventArgs e)
		{
			if (Events[CollapsedHeightChangedEvent] != null)
			{
				(Events[CollapsedHeightChangedEvent] as EventHandler).Invoke(this, e);
			}
		}

		/// <summary>
		/// Resets the <see cref="CollapsedHeight"/> property to its default value.
		/// </summary>
		public void ResetCollapsedHeight()
		{
			// Clearing to null returns to the font-derived height and makes
			// ShouldSerializeCollapsedHeight false.
			SetCollapsedHeight(null, true);
		}

        /// <summary>
        /// Determines whether the value of the <see cref="CollapsedHeight" /> property should be persisted.
        /// </summary>
		public bool ShouldSerializeCollapsedHeight()
		{
			return _CollapsedHeight.HasValue;
		}

		/// <summary>
		/// Sets the <see cref="CollapsedHeight"/> property to a value, or <see langword="null"/> to use the default height.
		/// </summary>
		/// <param name="invalidatePosition">If <see langword="true"/>, the position of the view is invalidated.</param>
		protected void SetCollapsedHeight(int? value, bool invalidatePosition)
		{
			// Comparison is on the nullable, so switching from default to an explicit value equal
			// to it still counts as a change.
			if (_CollapsedHeight != value)
			{
				_CollapsedHeight = value;
				if (invalidatePosition)
				{
					InvalidatePosition();
				}
				OnCollapsedHeightChanged(EventArgs.Empty);
			}
		}

        /// <summary>
        ///   Gets the compressed size of the view.
        /// </summary>
        /// <param name="input">The layout size input.</param>
        /// <returns></returns>
	    public override Size32 GetCompressedSize(Skybound.Responsive.Layout.ILayoutSizeInput input)
        {
            // Width is the content's, as the layout padding already reserves the triangle's width;
            // height is at least the triangle's, using the child's height only when open. E.g. a
            // 100x40 child with a 10x10 triangle collapsed to 13 gives 100x13 plus padding.
            var childSize = input.ChildState.GetValue(Skybound.Responsive.Layout.LayoutState.SizeOfSiblings);
            return new Size32(childSize.Width,
                Math.Max(DisclosureTriangle.Height, DisclosureTriangle.IsOpen ? childSize.Height : this.CollapsedHeight))
                + LayoutPadding.Size;
        }

        private Padding32 OnLayoutPaddingAdvice(XView view, Func<XView, Padding32> proceed)
        {
            bool leftAligned = (this.DisclosureTriangleAlignment == XLeftRightAlignment.Left);
            // Max keeps any larger padding from further advice while guaranteeing a triangle-wide
            // gap on its own side only.
            return Padding32.Max(proceed(view), new Padding32(
                leftAligned ? this.DisclosureTriangle.Width : 0,
                0,
                leftAligned ? 0 : this.DisclosureTriangle.Width,
                0));
        }

        /// <summary>
        ///   Called when the <see cref="XView.OffsetBounds" /> property changes.
        /// </summary>
        /// <param name="e">The <see cref="Skybound.XApp.XBoundsChangedEventArgs" /> instance containing the event data.</param>
	    protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
        {
            base.OnOffsetBoundsChanged(e);
            var padding = this.LayoutPadding;
            // Centres the triangle in the collapsed row, e.g. (13 - 9) / 2 = 2; the integer
            // division rounds down.
            int disclosureTriangleY = (this.CollapsedHeight - this.DisclosureTriangle.Height) / 2;
            if (DisclosureTriangleAlignment == XLeftRightAlignment.Left)
            {
                // The triangle sits in the left padding, ending right where content starts.
                DisclosureTriangle.OffsetBounds = new Rect32(
                    padding.Left - DisclosureTriangle.Width,
                    disclosureTriangleY,
                    DisclosureTriangle.Width,
                    DisclosureTriangle.Height);
            }
            else
            {
                // Mirrored case: the triangle starts where the right padding begins.
                DisclosureTriangle.OffsetBounds = new Rect32(
                    Width - padding.Right,
                    disclosureTriangleY,
                    DisclosureTriangle.Width,
                    DisclosureTriangle.Height);
            }
        }
	}
}
