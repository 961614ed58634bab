/*
 * Lets the user resize a stack view docked to one edge of its parent by dragging a grip placed
 * along the view's inner edge. A drag updates one of two kinds of size advice, which exclude each
 * other: a fixed compressed size, or a ratio of the parent's size if a ratio is already set. While
 * attached, the extender hooks the view's compressed and requested size advice, so layout uses
 * these values within the ResizeSmallerThanSource and ResizeLargerThanSource limits. It also moves
 * the grip whenever the view's position or size changes. A double-click on the grip returns a
 * fixed size to what the view's own layout gives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive;


using Skybound.Responsive.Layout;

namespace Skybound.XApp
{
    /// <summary>
    /// Allows a stack view to be resized by the user. This extender cannot be created directly. Use the <see cref="XStackView.CanResize"/> property instead.
    /// </summary>
    public class XStackResizeExtender : Extender<XView>
    {
        /// <summary>
        /// Size of the view along its stack axis when a drag began, with the cross dimension set to
        /// zero.
        /// </summary>
        private Size32 SizeAtResizeStarted;
        /// <summary>
        /// Holds a value only while a fixed size is the active advice; each of the CompressedSize
        /// and SizeRatio setters clears the other field.
        /// </summary>
        private Size32? _CompressedSize;
        /// <summary>
        /// Fraction of the parent's height (top and bottom stacks) or width (left and right stacks)
        /// that the view should take; while it is set, drags update it instead of CompressedSize.
        /// </summary>
        private double? _SizeRatio;
        private Size32 _GripSize;
        private bool _ResizeSmallerThanSource;
        /// <summary>
        /// Stored inverted, so the default false means larger sizes are allowed;
        /// ResizeLargerThanSource flips it both ways.
        /// </summary>
        private bool _ResizeNoLargerThanSource;

        /// <summary>
        /// Creates a resizing extender for a stack view.
        /// </summary>
        /// <param name="gripSize">The size of the resize grip in device coordinates.</param>
        public XStackResizeExtender(Size32 gripSize)
        {
            _GripSize = gripSize;

            // The grip's field initializer runs before this constructor body, so ResizeGrip is
            // already non-null when these handlers are subscribed.
            ResizeGrip.ResizeStarted += ResizeGrip_ResizeStarted;
            ResizeGrip.ResizeValuesChanged += ResizeGrip_ResizeValuesChanged;
            ResizeGrip.MouseDoubleClick += ResizeGrip_MouseDoubleClick;
        }

        private readonly XResizeGrip _ResizeGrip = new XResizeGrip();
        /// <summary>
        /// Gets the resize grip which must be visible to the user to resize the stack view.
        /// </summary>
        public XResizeGrip ResizeGrip { get { return _ResizeGrip; } }

        private void ResizeGrip_ResizeStarted(Object sender, EventArgs e)
        {
            // Keeps only the stacked dimension: a bottom stack 120 high gives (0, 120), and a left
            // stack 200 wide gives (200, 0). Any position other than top or bottom takes the width
            // branch.
            SizeAtResizeStarted = ((Source.Position == StackPosition.Top) || (Source.Position == StackPosition.Bottom)) ?
                new Size32(0, Source.Height) :
                new Size32(Source.Width, 0);
        }

        private void ResizeGrip_ResizeValuesChanged(Object sender, EventArgs e)
        {
            // With a ratio active, the drag is recorded as a ratio, so the view keeps scaling with
            // its parent afterwards.
            if (_SizeRatio != null)
            {
                if ((Source.Position == StackPosition.Top) || (Source.Position == StackPosition.Bottom))
                {
                    // Example: a start height of 100, a vertical drag of 50 and a parent height of
                    // 600 give a ratio of 150 / 600 = 0.25.
                    SizeRatio = (double)(SizeAtResizeStarted.Height + ResizeGrip.ResizeValues.Vertical) / (double)Source.ParentView.Height;
                }
                else if ((Source.Position == StackPosition.Left) || (Source.Position == StackPosition.Right))
                {
                    SizeRatio = (double)(SizeAtResizeStarted.Width + ResizeGrip.ResizeValues.Horizontal) / (double)Source.ParentView.Width;
                }
            }
            else
            {
                // Otherwise the drag produces a fixed size: the start size plus the grip's
                // accumulated resize values. Assigning it also clears any ratio.
                CompressedSize = SizeAtResizeStarted + ResizeGrip.ResizeValues.Size;
            }
        }

        private void ResizeGrip_MouseDoubleClick(Object sender, XMouseEventArgs e)
        {
            // Acts only when shrinking is allowed and a fixed size is in use.
            if (ResizeSmallerThanSource && (_CompressedSize != null))
            {
                // With shrinking turned off, the compressed advice can't go below the view's own
                // compressed size, so the minimum request set next makes layout fall back to the
                // view's natural size.
                ResizeSmallerThanSource = false;
                CompressedSize = Source.SizeRequestMinimum;
                // Once that layout pass finishes, shrinking is turned back on and the laid-out
                // size along the stack axis becomes the new fixed size, so later drags start from
                // the natural size.
                Source.PerformOnLayoutFinished(() =>
                {
                    ResizeSmallerThanSource = true;

                    CompressedSize = ((Source.Position == StackPosition.Top) || (Source.Position == StackPosition.Bottom)) ?
                        new Size32(0, Source.Height) :
                        new Size32(Source.Width, 0);
                });
            }
        }

        /// <summary>
        /// Gets or sets the compressed size advice for this view or returns the default if none. Occurrences of this advice may be
        /// filtered by the <see cref="ResizeLargerThanSource"/> and <see cref="ResizeSmallerThanSource"/> properties.
        /// </summary>
        public Size32 CompressedSize
        {
            get { return _CompressedSize.GetValueOrDefault(); }
            set
            {
                // The HasValue check makes a first assignment switch to fixed sizing even when the
                // value equals the default.
                if ((!_CompressedSize.HasValue) || (_CompressedSize.Value != value))
                {
                    _CompressedSize = value;
                    // Clearing the ratio keeps a fixed size and a ratio from being active at the
                    // same time.
                    _SizeRatio = null;

                    // Before attach there is no view to invalidate; after attach, the next layout
                    // reads the new value through the advice handlers.
                    if (Source != null)
                    {
                        Source.InvalidatePosition();
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether <see cref="CompressedSize"/> has been set.
        /// </summary>
        public bool ShouldSerializeCompressedSize()
        {
            return (_CompressedSize != null);
        }

        /// <summary>
        /// Resets the value of <see cref="CompressedSize"/> to its default.
        /// </summary>
        public void ResetCompressedSize()
        {
            if (_CompressedSize != null)
            {
                _CompressedSize = null;

                if (Source != null)
                {
                    Source.InvalidatePosition();
                }
            }
        }

        /// <summary>
        /// Gets or sets the ratio of the stack view's size to its parent's size or returns default if none. 
        /// Occurrences of this advice may be filtered by the <see cref="ResizeLargerThanSource"/> and <see cref="ResizeSmallerThanSource"/> properties.
        /// 
        /// Use <see cref="ResetSizeRatio"/> instead of setting null.
        /// </summary>
        public double SizeRatio
        {
            get { return _SizeRatio.GetValueOrDefault(); }
            set
            {
                if ((_SizeRatio == null) || (_SizeRatio.Value != value))
                {
                    _SizeRatio = value;
                    // Same exclusion as in CompressedSize, in the other direction.
                    _CompressedSize = null;

                    if (Source != null)
                    {
                        Source.InvalidatePosition();
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether <see cref="SizeRatio"/> has been set.
        /// </summary>
        public bool ShouldSerializeSizeRatio()
        {
            return (_SizeRatio.HasValue);
        }

        /// <summary>
        /// Resets the value of <see cref="SizeRatio"/> to its default.
        /// </summary>
        public void ResetSizeRatio()
        {
            if (_SizeRatio.HasValue)
            {
                _SizeRatio = null;

                if (Source != null)
                {
                    Source.InvalidatePosition();
                }
            }
        }

        /// <summary>
        /// Gets or sets the size of the resize grip.
        /// </summary>
        public Size32 GripSize
        {
            get { return _GripSize; }
            set
            {
                // The grip bounds depend on GripSize, so they are recomputed only when the value
                // actually changes.
                if (_GripSize != value)
                {
                    _GripSize = value;

                    UpdateGripBounds();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the resized size may be smaller than the size requested by the source.
        /// </summary>
        public bool ResizeSmallerThanSource
        {
            get { return _ResizeSmallerThanSource; }
            set { _ResizeSmallerThanSource = value; }
        }

        /// <summary>
        /// Gets or sets whether the resized size may be larger than the size requested by the source.
        /// </summary>
        public bool ResizeLargerThanSource
        {
            get { return !_ResizeNoLargerThanSource; }
            set { _ResizeNoLargerThanSource = !value; }
        }

        protected override void OnAttach()
        {
            base.OnAttach();

            // Places and parents the grip before subscribing; the position and bounds events keep
            // it in place afterwards.
            UpdateGripBounds();

            Source.PositionUpdated += Source_PositionUpdated;
            Source.OffsetBoundsChanged += Source_OffsetBoundsChanged;
            Source.GetCompressedSizeAdvice += Source_GetCompressedSizeAdvice;
            Source.GetRequestedSizeAdvice += Source_GetRequestedSizeAdvice;
        }

        protected override void OnDetach()
        {
            // The grip is removed only if it is still a child of this view, because
            // UpdateGripBounds takes it off for positions other than the four edges.
            if (ResizeGrip.ParentVisual == Source)
            {
                Source.Visuals.Remove(ResizeGrip);
            }

            Source.PositionUpdated -= Source_PositionUpdated;
            Source.OffsetBoundsChanged -= Source_OffsetBoundsChanged;
            Source.GetCompressedSizeAdvice -= Source_GetCompressedSizeAdvice;
            Source.GetRequestedSizeAdvice -= Source_GetRequestedSizeAdvice;

            base.OnDetach();
        }


        private void Source_OffsetBoundsChanged(Object sender, XBoundsChangedEventArgs e)
        {
            // Grip bounds are relative to the view, so a move alone leaves them correct; only a
            // change of size needs them recomputed.
            if (e.OldBounds.Size != Source.Size)
            {
                UpdateGripBounds();
            }
        }

        private void Source_PositionUpdated(Object sender, EventArgs e)
        {
            UpdateGripBounds();
        }

        /// <summary>
        /// With a fixed size set there are four cases. Both limits off gives the fixed size as is;
        /// larger-only gives at least the view's own advice; smaller-only gives at most that
        /// advice; neither gives the view's own advice unchanged. With the defaults (smaller off,
        /// larger on), a fixed size can only grow the view.
        /// </summary>
        private Size32 Source_GetCompressedSizeAdvice(XView view, ILayoutSizeInput sizeInput, Func<XView, ILayoutSizeInput, Size32> proceed)
        {
            if (_CompressedSize.HasValue)
            {
                if (ResizeLargerThanSource)
                {
                    return (ResizeSmallerThanSource) ? CompressedSize : Size32.Max(CompressedSize, proceed(view, sizeInput));
                }
                else
                {
                    return (ResizeSmallerThanSource) ? Size32.Min(CompressedSize, proceed(view, sizeInput)) : proceed(view, sizeInput);
                }              
            }
            else
            {
                return proceed(view, sizeInput);
            }
        }

        /// <summary>
        /// Applies the ratio to the requested size along the stack axis only; the other dimension,
        /// and views without a ratio, keep the advice from proceed.
        /// </summary>
        private Size32 Source_GetRequestedSizeAdvice(XView arg1, ILayoutBoundsInput boundsInput, Func<XView, ILayoutBoundsInput, Size32> proceed)
        {
            Size32 size = proceed(arg1, boundsInput);

            var isVerticalStack = ((Source.Position == StackPosition.Bottom) || (Source.Position == StackPosition.Top));
            var isHorizontalStack = ((Source.Position == StackPosition.Left) || (Source.Position == StackPosition.Right));

            if ((_SizeRatio != null) && (isVerticalStack || isHorizontalStack))
            {
                // The ratio is taken of the parent cell's requested bounds.
                var stackArea = boundsInput.GetBoundsRequest(boundsInput.LayoutCell.ParentCell).Bounds;
                var minimumSize = Source.SizeRequestMinimum;
                var maximumSize = Source.SizeRequestMaximum;
                var margin = Source.LayoutMargin;

                // When shrinking isn't allowed, the view's own size request raises the minimum;
                // the next block lowers the maximum to it when growing isn't allowed.
                if (!ResizeSmallerThanSource)
                {
                    var compressedSize = boundsInput.GetSizeRequest(Source);
                    minimumSize = Size32.Max(minimumSize, compressedSize.Size);
                }

                if (!ResizeLargerThanSource)
                {
                    var compressedSize = boundsInput.GetSizeRequest(Source);
                    maximumSize = Size32.Min(maximumSize, compressedSize.Size);
                }

                // The upper cap is the layout state's available area, or the whole stack area when
                // that is empty.
                Rect32 potentialArea = boundsInput.State.GetValue<Rect32>(LayoutState.LayoutArea);

                if (potentialArea.IsEmpty)
                {
                    potentialArea = stackArea;
                }

                if (isVerticalStack)
                {
                    // The margin is removed before clamping to the min and max and added back
                    // afterwards, then the result is capped by the available height. Example:
                    // stack 600, ratio 0.25, margin 10, max 120, min 40 and available 500 give 150
                    // - 10 = 140, then 120, still 120, plus 10 = 130, capped at 500 = 130.
                    size.Height = Math.Min(Math.Max(Math.Min((int)(stackArea.Height * _SizeRatio.Value) - margin.Vertical, maximumSize.Height), minimumSize.Height) + margin.Vertical, potentialArea.Height);
                }
                else if (isHorizontalStack)
                {
                    // Same calculation along the width for left and right stacks.
                    size.Width = Math.Min(Math.Max(Math.Min((int)(stackArea.Width * _SizeRatio.Value) - margin.Horizontal, maximumSize.Width), minimumSize.Width) + margin.Horizontal, potentialArea.Width);
                }
            }

            return size;
        }

        /// <summary>
        /// Updates the grip's bounds according to the stack's view position.
        /// </summary>
        private void UpdateGripBounds()
        {
            // Stays false when Source is null or its position is none of the four edges; the grip
            // is then taken off the view.
            var gripVisible = false;

            if (Source != null)
            {
                // The grip sits on the edge opposite the stack position: a bottom stack gets a
                // full-width strip along its top edge.
                if (Source.Position == StackPosition.Bottom)
                {
                    ResizeGrip.Alignment = RectAlignment.TopCenter;
                    ResizeGrip.OffsetBounds = new Rect32(0, 0, Source.Width, GripSize.Height);
                    gripVisible = true;
                }
                else if (Source.Position == StackPosition.Top)
                {
                    ResizeGrip.Alignment = RectAlignment.BottomCenter;
                    // Example: a view 150 high with a grip 6 high puts the grip at Y = 144.
                    ResizeGrip.OffsetBounds = new Rect32(0, Source.Height - GripSize.Height, Source.Width, GripSize.Height);
                    gripVisible = true;
                }
                else if (Source.Position == StackPosition.Right)
                {
                    ResizeGrip.Alignment = RectAlignment.MiddleLeft;
                    ResizeGrip.OffsetBounds = new Rect32(0, 0, GripSize.Width, Source.Height);
                    gripVisible = true;
                }
                else if (Source.Position == StackPosition.Left)
                {
                    ResizeGrip.Alignment = RectAlignment.MiddleRight;
                    ResizeGrip.OffsetBounds = new Rect32(Source.Width - GripSize.Width, 0, GripSize.Width, Source.Height);
                    gripVisible = true;
                }
            }

            // Re-parents only when the grip's current attachment differs from the visibility just
            // computed.
            if ((ResizeGrip.ParentVisual == Source) != gripVisible)
            {
                if (gripVisible)
                {
                    // A visual has one parent, so the grip is first taken from any other parent.
                    if (ResizeGrip.ParentVisual != null)
                    {
                        ResizeGrip.ParentVisual.Visuals.Remove(ResizeGrip);
                    }
                    Source.Visuals.Add(ResizeGrip);
                }
                else if (Source != null)
                {
                    Source.Visuals.Remove(ResizeGrip);
                }
            }
        }
    }
}
