/*
 * Hosts one scrollable child view and scrolls it by giving it layout padding equal to the edge
 * padding minus the current scroll position, with vertical and horizontal scroll bars and a corner
 * grip drawn over the content. A scroll bar value change calls UpdateLayoutPaddingAdvice, which
 * swaps in new padding advice and invalidates position. The child's resulting move reaches the
 * nested extender's OffsetBoundsChanged, which either copies window pixels or repaints the
 * viewport. A change in the child's size instead updates the bars' maxima and line steps, and both
 * paths end in UpdateScrollBars. The SmoothScrollingEnabled counter, raised around programmatic
 * and mouse-wheel scrolls, decides whether pixels are copied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective;

namespace Skybound.XApp
{
	public class XScrollView : XView
	{
		private static readonly Flag BorderlessFlag = Flag.Create(typeof(XScrollView));
		/// <summary>
		/// Each of these objects serves only as an identity key into Events or the property store;
		/// being static and distinct, every instance shares them without collisions.
		/// </summary>
		private static readonly object BorderlessChangedEvent = new object();
		private static readonly object EdgePaddingExtraProperty = new object();
		private static readonly object EdgePaddingChangedEvent = new object();
		private static readonly object EdgePaddingAdviceEvent = new object();
		private static readonly object OverlapPaddingProperty = new object();
		private static readonly object ScrollableChildChangedEvent = new object();

		/// <summary>
		/// Both bars start hidden and are sized from platform metrics. The extender is created
		/// last, and ScrollableChild reads as null until then.
		/// </summary>
		public XScrollView()
		{
			VScroll = new XScrollBar(XOrientation.Vertical) { Width = XPlatform.Current.VerticalScrollBarWidth, Hidden = true };
			VScroll.ValueChanged += VScroll_ValueChanged;
			HScroll = new XScrollBar(XOrientation.Horizontal) { Height = XPlatform.Current.HorizontalScrollBarHeight, Hidden = true };
			HScroll.ValueChanged += HScroll_ValueChanged;
			Grip = new XVisual() { Hidden = true };

			Visuals.Add(VScroll);
			Visuals.Add(HScroll);
			Visuals.Add(Grip);

			ReviewMouseScroll += XScrollView_ReviewMouseScroll;
			ScrollIntoViewAdvice += XScrollView_ScrollIntoViewAdvice;

			ScrollableChildExtender = new ScrollableChildChangedExtender(this);
		}
		/// <summary>
		/// Chains to the default constructor first so that the extender exists before the child is
		/// assigned to it.
		/// </summary>
		public XScrollView(XView scrollableChild)
			: this()
		{
			ScrollableChild = scrollableChild;
		}

		/// <summary>
		/// Returning true lets the extender keep the child in ProtectedViews.
		/// </summary>
		protected override bool UseProtectedViews
		{
			get { return true; }
		}

		/// <summary>
		/// Bars are recomputed only on a real size change with a child present. With non-empty edge
		/// padding, the band outside ScrollableBounds is repainted, plus any newly exposed strip.
		/// For example, growing from 100 to 130 high repaints the bottom 30 rows of
		/// ScrollableBounds.
		/// </summary>
		protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
		{
			base.OnOffsetBoundsChanged(e);
			if (ScrollableChild != null)
			{
				if (e.OldBounds.Size != Size)
					UpdateScrollBars();
			}

			if (e.OldBounds.Size != Size && EdgePadding != Padding32.Empty)
			{
				RequestRepaint(new Region32(LocalBounds).Not(ScrollableBounds));
				if (Height > e.OldBounds.Height)
				{
					Rect32 growRegionY = ScrollableBounds;
					growRegionY.Top = ScrollableBounds.Bottom - (Height - e.OldBounds.Height);
					RequestRepaint(growRegionY);
				}
				if (Width > e.OldBounds.Width)
				{
					Rect32 growRegionX = ScrollableBounds;
					growRegionX.Left = ScrollableBounds.Right - (Width - e.OldBounds.Width);
					RequestRepaint(growRegionX);
				}
			}
		}

		/// <summary>
		/// Refreshes the padding advice first, so the compressed size reflects the current edge
		/// padding, bar space and scroll offset.
		/// </summary>
		public override Size32 GetCompressedSize(Responsive.Layout.ILayoutSizeInput input)
		{
			UpdateLayoutPaddingAdvice();
			return base.GetCompressedSize(input);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
			Justification = "This UI library component would be exceedingly messy if it were broken into separate methods."),
		System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
			Justification = "This UI library component must have a certain level of coupling with other tightly linked types.")]
		[Responsive.EventHandler("GetCompressedSizeAdvice")]
		private Size32 OnGetCompressedSizeAdvice(XView arg1, ILayoutSizeInput arg2, Func<XView, ILayoutSizeInput, Size32> proceed)
		{
			return LayoutPadding.Size;
		}

		[Description("Specifies whether this element is drawn without any border or padding.")]
		[DefaultValue(false)]
		[Category("Appearance")]
		public bool Borderless
		{
			get { return GetFlag(BorderlessFlag); }
			set
			{
				if (value != Borderless)
				{
					SetFlag(BorderlessFlag, value);
					UpdateEdgePadding();
					InvalidatePosition();
					OnBorderlessChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler BorderlessChanged
		{
			add { Events.AddHandler(BorderlessChangedEvent, value); }
			remove { Events.RemoveHandler(BorderlessChangedEvent, value); }
		}
		protected virtual void OnBorderlessChanged(EventArgs e)
		{
			EventHandler eh = Events[BorderlessChangedEvent] as EventHandler;
			if (eh != null)
				eh(this, e);
		}

		/// <summary>
		/// Cached result of the edge-padding advice chain; only UpdateEdgePadding writes it.
		/// </summary>
		private Padding32 _EdgePadding;
		/// <summary>
		/// Gets the amount of additional padding for the edge of the <see cref="XScrollView"/> without scroll bars.
		/// </summary>
		[Browsable(false)]
		public Padding32 EdgePadding { get { return _EdgePadding; } }
		/// <summary>
		/// Base value that the edge-padding advice starts from when no handler overrides it.
		/// Setting it to the same value does nothing.
		/// </summary>
		public Padding32 EdgePaddingExtra
		{
			get { return GetProperty<Padding32>(EdgePaddingExtraProperty, Padding32.Empty); }
			set
			{
				if (SetProperty<Padding32>(EdgePaddingExtraProperty, value, Padding32.Empty))
				{
					UpdateEdgePadding();
					InvalidatePosition();
				}
			}
		}
		/// <summary>
		/// Runs the advice handlers with EdgePaddingExtra as the innermost result. The cache is
		/// written before UpdateScrollBars because ScrollableBounds reads EdgePadding. Nothing
		/// happens if the result is unchanged.
		/// </summary>
		public void UpdateEdgePadding()
		{
			Padding32 newEgdePadding = Advice.Run(
				Events[EdgePaddingAdviceEvent] as Advice<XScrollView, Padding32>,
				this,
				_ => EdgePaddingExtra);

			if (_EdgePadding != newEgdePadding)
			{
				_EdgePadding = newEgdePadding;
				UpdateScrollBars();
				UpdateLayoutPaddingAdvice();
				RequestRepaint();
				OnEdgePaddingChanged(EventArgs.Empty);
			}
		}
		public event EventHandler EdgePaddingChanged
		{
			add { Events.AddHandler(EdgePaddingChangedEvent, value); }
			remove { Events.RemoveHandler(EdgePaddingChangedEvent, value); }
		}
		protected virtual void OnEdgePaddingChanged(EventArgs e)
		{
			EventHandler eh = Events[EdgePaddingChangedEvent] as EventHandler;
			if (eh != null)
				eh(this, e);
		}
		/// <summary>
		/// Adding or removing a handler recomputes EdgePadding at once, so its effect shows without
		/// a separate update.
		/// </summary>
		public event Advice<XScrollView, Padding32> EdgePaddingAdvice
		{
			add { Events.AddHandler(EdgePaddingAdviceEvent, value); UpdateEdgePadding(); }
			remove { Events.RemoveHandler(EdgePaddingAdviceEvent, value); UpdateEdgePadding(); }
		}

		[Description("The amount of padding on each edge of the scroll area in which objects are known to overlap the scroll area.")]
		[DefaultValue(typeof(Padding32), "Empty")]
		[Category("Behavior")]
		public Padding32 OverlapPadding
		{
			get { return GetProperty<Padding32>(OverlapPaddingProperty, Padding32.Empty); }
			set
			{
				if (SetProperty<Padding32>(OverlapPaddingProperty, value, Padding32.Empty))
				{
					UpdateScrollBars();
					RequestRepaint();
				}
			}
		}

		/// <summary>
		/// LocalBounds deflated by edge padding, then by overlap padding, with negative sizes
		/// clamped to zero. For example, 200×100 with edge 10 on each side and overlap top 20 gives
		/// (10,30,180,60).
		/// </summary>
		[Browsable(false)]
		public Rect32 ScrollableBounds
		{
			get
			{
				Rect32 result;
				Rect32 unscrolledBounds = LocalBounds;
				unscrolledBounds = unscrolledBounds.DeflateCopy(EdgePadding);
				result = unscrolledBounds.DeflateCopy(OverlapPadding);
				if (result.Width < 0) result.Width = 0;
				if (result.Height < 0) result.Height = 0;
				return result;
			}
		}

		/// <summary>
		/// Subtracts the thickness of each bar visible at this moment, so the result changes once
		/// UpdateScrollBars toggles the bars.
		/// </summary>
		[Browsable(false)]
		public Rect32 ScrollableViewport
		{
			get
			{
				Rect32 result = ScrollableBounds;
				if (HScroll.IsVisible) result.Height = Math.Max(result.Height - HScroll.Height, 0);
				if (VScroll.IsVisible) result.Width = Math.Max(result.Width - VScroll.Width, 0);
				return result;
			}
		}

		[Browsable(false)]
		public XScrollBar VScroll
		{
			get;
			private set;
		}

		/// <summary>
		/// Programmatic changes raise the smooth-scrolling counter for the duration of the padding
		/// update, so the child's move is pixel-copied. Drags of the bar itself repaint instead.
		/// </summary>
		private void VScroll_ValueChanged(object sender, XEventOriginEventArgs e)
		{
			if (ScrollableChild != null && Window != null)
			{
				if (e.EventOrigin == XEventOrigin.Programmatic)
					++SmoothScrollingEnabled;
				UpdateLayoutPaddingAdvice();
				if (e.EventOrigin == XEventOrigin.Programmatic)
					--SmoothScrollingEnabled;
			}
		}

		public bool IsVScrollRequired
		{
			get { return IsScrollBarRequired(XOrientation.Vertical); }
		}

		/// <summary>
		/// In UpdateScrollBars only Visible keeps an unneeded bar shown, while
		/// UpdateLayoutPaddingAdvice reserves the bar's width for any value other than Hidden.
		/// </summary>
		public XScrollBarVisibility VScrollVisibilityWhenUnused { get; set; }

		[Browsable(false)]
		public XScrollBar HScroll
		{
			get;
			private set;
		}

		/// <summary>
		/// Unlike the vertical handler, this does not raise the smooth-scrolling counter, so a
		/// horizontal move outside a wheel event repaints the viewport.
		/// </summary>
		private void HScroll_ValueChanged(object sender, XEventOriginEventArgs e)
		{
			if (ScrollableChild != null && Window != null)
			{
				UpdateLayoutPaddingAdvice();
			}
		}

		public bool IsHScrollRequired
		{
			get { return IsScrollBarRequired(XOrientation.Horizontal); }
		}

		public XScrollBarVisibility HScrollVisibilityWhenUnused { get; set; }

		/// <summary>
		/// Corner square between the two bars, shown only when both are.
		/// </summary>
		[Browsable(false)]
		public XVisual Grip
		{
			get;
			private set;
		}

		#region ScrollBar Managment & Scroll Method Helpers

		/// <summary>
		/// X comes from the horizontal bar and Y from the vertical one. Setting it counts as a
		/// programmatic scroll.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Point32 ScrollPosition
		{
			get
			{
				Point32 p = Point32.Empty;
				if (HScroll != null)
					p.X = HScroll.Value;
				if (VScroll != null)
					p.Y = VScroll.Value;
				return p;
			}
			set { ScrollTo(value, XEventOrigin.Programmatic); }
		}

		/// <summary>
		/// Layout is suspended for the whole update and resumed by l() at the end. The previous
		/// Hidden states are kept to detect a change in visibility.
		/// </summary>
		private void UpdateScrollBars()
		{
			if (VScroll == null || HScroll == null)
				return;
			Action l = SuspendLayout();
			bool toHideV = VScroll.Hidden;
			bool toHideH = HScroll.Hidden;
			bool v = IsVScrollRequired;
			bool h = IsHScrollRequired;
			VScroll.Hidden = !IsVScrollRequired && VScrollVisibilityWhenUnused != XScrollBarVisibility.Visible;
			HScroll.Hidden = !IsHScrollRequired && HScrollVisibilityWhenUnused != XScrollBarVisibility.Visible;
			Grip.Hidden = VScroll.Hidden || HScroll.Hidden;
			// A bar that has just been hidden returns to 0, so the content does not stay offset
			// with no way to scroll back.
			if (VScroll.Hidden && !toHideV)
				VScroll.Value = 0;
			VScroll.Thumb.Hidden = HScroll.Hidden && toHideH;
			if (HScroll.Hidden && !toHideH)
				HScroll.Value = 0;
			// Thumbs follow whether scrolling is required, so a bar forced visible while unused
			// shows no thumb.
			HScroll.Thumb.Hidden = !h;
			VScroll.Thumb.Hidden = !v;
			// With ScrollableBounds at the origin, size 200×100 and 16-pixel bars, the viewport is
			// 184×84. The vertical bar goes to (184,0) at 16×84, the horizontal one to (0,84) at
			// 184×16, and the grip to (184,84) at 16×16.
			Point32 vScrollPosition = new Point32(ScrollableBounds.Right - VScroll.Width, ScrollableBounds.Top);
			Point32 hScrollPosition = new Point32(ScrollableBounds.Left, ScrollableBounds.Bottom - HScroll.Height);
			Size32 vScrollSize = new Size32(VScroll.Width, ScrollableViewport.Height);
			Size32 hScrollSize = new Size32(ScrollableViewport.Width, HScroll.Height);
			HScroll.OffsetBounds = new Rect32(hScrollPosition, hScrollSize);
			VScroll.OffsetBounds = new Rect32(vScrollPosition, vScrollSize);
			Grip.OffsetBounds = new Rect32(HScroll.OffsetRight, VScroll.OffsetBottom, VScroll.Width, HScroll.Height);
			// LargeChange is the page size, equal to the viewport extent along that axis.
			if (VScroll.LargeChange != ScrollableViewport.Height)
				VScroll.LargeChange = ScrollableViewport.Height;
			if (HScroll.LargeChange != ScrollableViewport.Width)
				HScroll.LargeChange = ScrollableViewport.Width;
			// When a bar appears or disappears, the space reserved for it in the padding advice
			// changes, so the advice is rebuilt.
			if (VScroll.Hidden != toHideV ||
				HScroll.Hidden != toHideH)
				UpdateLayoutPaddingAdvice();
			l();
		}

		/// <summary>
		/// Returns false with no child, a zero size or an invisible view.
		/// </summary>
		private bool IsScrollBarRequired(XOrientation desiredOrientation)
		{
			if (ScrollableChild == null ||
				Size == Size32.Empty ||
				!IsVisible)
				return false;

			bool horizontal = desiredOrientation == XOrientation.Horizontal;
			XView child = ScrollableChild;
			Rect32 viewport = ScrollableViewport;

			bool left = child.Position == StackPosition.Left;
			bool top = child.Position == StackPosition.Top;
			bool right = child.Position == StackPosition.Right;
			bool bottom = child.Position == StackPosition.Bottom;
			bool fill = child.Position == StackPosition.Fill;

			// A resizable child docked to stretch along an axis and still larger than its minimum
			// can be shrunk by layout, so it needs no bar on that axis.
			bool canFitWidth =
				(top || bottom || fill) &&
				!child.BoundsRequestNoResize &&
				child.Width > child.BoundsRequestMinimum.Width;
			bool canFitHeight =
				(left || right || fill) &&
				!child.BoundsRequestNoResize &&
				child.Height > child.BoundsRequestMinimum.Height;
			// && binds tighter than ||, so each orientation is tested only against its own fit
			// flag.
			if (horizontal && canFitWidth || !horizontal && canFitHeight)
				return false;

			// Needing one bar takes its thickness from the viewport, so the other axis is checked
			// again. With no bars shown, a 200×100 viewport, a 190×150 child and a 16-wide
			// vertical bar: vertical is required, the width drops to 184, so horizontal is
			// required too.
			bool horizontalScrollRequired = child.Width > viewport.Width;
			bool verticalScrollRequired = child.Height > viewport.Height;
			if (horizontalScrollRequired)
			{
				viewport.Deflate(0, 0, 0, HScroll.Height);
				verticalScrollRequired = child.Height > viewport.Height;
			}
			else if (verticalScrollRequired)
			{
				viewport.Deflate(0, 0, VScroll.Width, 0);
				horizontalScrollRequired = child.Width > viewport.Width;
			}
			return horizontal ? horizontalScrollRequired : verticalScrollRequired;
		}

		#endregion

		/// <summary>
		/// Tracks the scroll view's child as its Source and reacts to the child's bounds changes on
		/// the scroll view's behalf.
		/// </summary>
		private class ScrollableChildChangedExtender : Extender<XView>
		{
			internal ScrollableChildChangedExtender(XScrollView parentView)
			{
				ParentView = parentView;
			}

			private XScrollView ParentView { get; set; }

			/// <summary>
			/// Puts the child at the front of ProtectedViews and docks it Top if it has no
			/// position. It then replays a bounds change from a maximal old size, so the size
			/// branch sets the maxima and line steps at once.
			/// </summary>
			protected override void OnAttach()
			{
				base.OnAttach();
				ParentView.ProtectedViews.Insert(0, Source);
				if (Source.Position == null)
					Source.Position = StackPosition.Top;
				// Location changes repaint nothing by themselves, because OffsetBoundsChanged
				// handles repainting scrolls.
				Source.NoRepaintOnLocationChanged = true;
				OffsetBoundsChanged(this, new XBoundsChangedEventArgs(new Rect32(Point32.Empty, Size32.MaxValue), XBoundsChangedSource.Application, true));
			}

			/// <summary>
			/// Reverses OnAttach: restores location-change repainting and removes the child from
			/// ProtectedViews.
			/// </summary>
			protected override void OnDetach()
			{
				base.OnDetach();
				Source.NoRepaintOnLocationChanged = false;
				ParentView.ProtectedViews.Remove(Source);
			}
			
			[Responsive.EventHandler]
			private void OffsetBoundsChanged(object sender, XBoundsChangedEventArgs e)
			{
				if (Source != null)
				{
					// perform scroll
					XWindow window = Source.Window;
					if (window != null && e.OldBounds.Location != Source.OffsetBounds.Location && e.OldBounds.Size == Source.Size)
					{
						// The viewport is worked out in the parent's coordinates and then
						// translated into window coordinates. That way the repaint and copy
						// areas line up with the child's window bounds.
						Rect32 viewport = ParentView.Translate(XTranslation.LocalToWindow, ParentView.LocalBounds.DeflateCopy(ParentView.EdgePadding).IntersectCopy(ParentView.ScrollableViewport));
						bool scrolled = false;
						// Pixels are copied only while a smooth-scroll counter is positive.
						// Afterwards, only the part of the child inside the viewport that received
						// no copied pixels is repainted. For example, content moving up 30 in a
						// 100-high viewport copies rows 0–70 and repaints rows 70–100.
						if (ParentView.SmoothScrollingEnabled > 0)
						{
							if (window.NativeWindow.ScrollWindow(Source.WindowBounds, Source.OffsetLocation - e.OldBounds.Location, viewport))
							{
								Point32 delta = Source.OffsetLocation - e.OldBounds.Location;
								Rect32 originalSourceBounds = Source.WindowBounds;
								Rect32 preMovedSourceBounds = originalSourceBounds.OffsetCopy(-delta);
								Region32 copiedArea = new Region32(viewport).And(preMovedSourceBounds).Offset(delta).And(viewport);
								foreach (Rect32 r in new Region32(viewport).And(originalSourceBounds).Not(copiedArea).EnumRectangles())
								{
									window.NativeWindow.RequestRepaint(r);
								}
								scrolled = true;
							}
						}
						// Falls back to repainting the whole viewport when copying is disabled or
						// ScrollWindow returns false.
						if (!scrolled)
							window.RequestRepaint(viewport);
					}
					else if (Source.Size != e.OldBounds.Size)
					{
						// The horizontal line step comes from the child's HScrollMediumChange.
						if (ParentView.VScroll.LineChange != Source.VScrollLineChange)
							ParentView.VScroll.LineChange = Source.VScrollLineChange;
						if (ParentView.HScroll.LineChange != Source.HScrollMediumChange)
							ParentView.HScroll.LineChange = Source.HScrollMediumChange;
						// Maximum is the child's extent plus its layout margins; for example,
						// height 500 with vertical margin 10 gives 510.
						if (ParentView.VScroll.Maximum != Source.Height + Source.LayoutMargin.Vertical)
							ParentView.VScroll.Maximum = Source.Height + Source.LayoutMargin.Vertical;
						if (ParentView.HScroll.Maximum != Source.Width + Source.LayoutMargin.Horizontal)
							ParentView.HScroll.Maximum = Source.Width + Source.LayoutMargin.Horizontal;
					}
					ParentView.UpdateScrollBars();
				}
			}
		}

		/// <summary>
		/// Gets or sets the child that this scrollbar should scroll the content of.
		/// </summary>
		[Browsable(false)]
		[DefaultValue(null)]
		public XView ScrollableChild
		{
			get { return NullSafe.IfNotNull(ScrollableChildExtender, e => e.Source); }
			set
			{
				if (ScrollableChildExtender.Source != value)
				{
					ScrollableChildExtender.Source = value;
					OnScrollableChildChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler ScrollableChildChanged
		{
			add { Events.AddHandler(ScrollableChildChangedEvent, value); }
			remove { Events.RemoveHandler(ScrollableChildChangedEvent, value); }
		}
		protected virtual void OnScrollableChildChanged(EventArgs e)
		{
			EventHandler eh = Events[ScrollableChildChangedEvent] as EventHandler;
			if (eh != null)
				eh(this, e);
		}
		/// <summary>
		/// Exposes the child as a channel that re-reads it whenever ScrollableChildChanged fires.
		/// </summary>
		public IChannel<XView> ScrollableChildChannel()
		{
			return Channel.Create<XView>
			(
				() => ScrollableChild,
				e => ScrollableChildChanged += e,
				e => ScrollableChildChanged -= e
			);
		}
		/// <summary>
		/// Yields null while the child is not a TScrollableChild.
		/// </summary>
		public IChannel<TScrollableChild> ScrollableChildChannelOfType<TScrollableChild>()
			where TScrollableChild : XVisual
		{
			return Channel.Create<TScrollableChild>
			(
				() => ScrollableChild as TScrollableChild,
				e => ScrollableChildChanged += e,
				e => ScrollableChildChanged -= e
			);
		}
		private readonly ScrollableChildChangedExtender ScrollableChildExtender;

		#region ScrollIntoView

		/// <summary>
		/// An axis is adjusted when the target fits in the viewport but sticks out, or is larger
		/// than it but does not cover it. The nearer edge is aligned. For example, viewport 0–100
		/// and target 120–150 give distances 120 and 50, so the delta is 50. Returns false with no
		/// scroll needed; proceed is not called in either case.
		/// </summary>
		private bool XScrollView_ScrollIntoViewAdvice(Rect32 localBounds, Func<Rect32, bool> proceed)
		{
			Point32 scrollDelta = new Point32();
			Rect32 viewport = ScrollableViewport;
			if (localBounds.Height <= viewport.Height && (localBounds.Top < viewport.Top || localBounds.Bottom > viewport.Bottom) ||
				localBounds.Height >= viewport.Height && (localBounds.Top > viewport.Top || localBounds.Bottom < viewport.Bottom))
			{
				if (Math.Abs(localBounds.Top - viewport.Top) < Math.Abs(localBounds.Bottom - viewport.Bottom))
					scrollDelta.Y = localBounds.Top - viewport.Top;
				else
					scrollDelta.Y = localBounds.Bottom - viewport.Bottom;
			}
			if (localBounds.Width <= viewport.Width && (localBounds.Left < viewport.Left || localBounds.Right > viewport.Right) ||
				localBounds.Width >= viewport.Width && (localBounds.Left > viewport.Left || localBounds.Right < viewport.Right))
			{
				if (Math.Abs(localBounds.Left - viewport.Left) < Math.Abs(localBounds.Right - viewport.Right))
					scrollDelta.X = localBounds.Left - viewport.Left;
				else
					scrollDelta.X = localBounds.Right - viewport.Right;
			}
			if (scrollDelta == Point32.Empty)
				return false;

			ScrollTo(ScrollPosition + scrollDelta, XEventOrigin.Programmatic);
			return true;
		}
		#endregion
		
		#region Mouse Scroll

		/// <summary>
		/// Lines scrolled per wheel notch.
		/// </summary>
		private int MouseScrollFactor
		{
			get { return 3; }
		}

		/// <summary>
		/// Nesting counter; any value above zero lets the extender scroll by copying pixels. Each
		/// increment is paired with a decrement.
		/// </summary>
		int SmoothScrollingEnabled;

		[Responsive.EventHandler("ReviewMouseScroll")]
		private void XScrollView_ReviewMouseScroll(object sender, XMouseEventArgs e)
		{
			if (!e.Handled)
			{
				++SmoothScrollingEnabled;
				if (e.ScrollDistance.Y != 0 && VScroll.IsVisible && ScrollableChild != null)
					VScroll.AdjustValue(MouseScrollFactor * ScrollableChild.VScrollLineChange * -e.ScrollDistance.Y / 120, XEventOrigin.UserInteraction);
				if (e.ScrollDistance.X != 0 && HScroll.IsVisible && ScrollableChild != null)
					HScroll.AdjustValue(MouseScrollFactor * ScrollableChild.HScrollMediumChange * -e.ScrollDistance.X / 120, XEventOrigin.UserInteraction);
				--SmoothScrollingEnabled;
				e.Handled = true;
			}
		}
		#endregion // Mouse Scroll

		#region Scroll View Helper Methods

		/// <summary>
		/// Maximum minus the page size is the last page; for example, 510 − 84 = 426. Nothing
		/// happens while the bar is hidden.
		/// </summary>
		public void ScrollToBottom()
		{
			if (VScroll.IsVisible)
				VScroll.Value = VScroll.Maximum - VScroll.LargeChange;
		}
		public void ScrollToTop()
		{
			if (VScroll.IsVisible)
				VScroll.Value = 0;
		}

		public void ScrollToRight()
		{
			if (HScroll.IsVisible)
				HScroll.Value = HScroll.Maximum - HScroll.LargeChange;
		}

		public void ScrollToLeft()
		{
			if (HScroll.IsVisible)
				HScroll.Value = 0;
		}

		/// <summary>
		/// The origin reaches the ValueChanged handlers, where Programmatic enables pixel copying
		/// for vertical moves.
		/// </summary>
		public void ScrollTo(Point32 scrollPosition, XEventOrigin origin)
		{
			if (HScroll != null)
				HScroll.SetValue(scrollPosition.X, origin);
			if (VScroll != null)
				VScroll.SetValue(scrollPosition.Y, origin);
		}
		#endregion
		
		#region Private Helpers

		/// <summary>
		/// The one padding handler this view installed, kept so that it can be removed before a
		/// replacement is added.
		/// </summary>
		Advice<XView, Padding32> CurrentLayoutPaddingAdvice;

		/// <summary>
		/// The child's left and top padding are the edge padding minus the scroll offset. For
		/// example, edge left 10 and scroll X 50 give -40, placing the child 40 pixels left of the
		/// view. Right and bottom padding add the bar thickness when the bar is required or its
		/// unused visibility is not Hidden.
		/// </summary>
		private void UpdateLayoutPaddingAdvice()
		{
			Rect32 scrollableContent = LocalBounds.DeflateCopy(EdgePadding);
			int toMinusX = scrollableContent.Left - ScrollPosition.X;
			int toMinusY = scrollableContent.Top - ScrollPosition.Y;
			int toMinusWidth = LocalBounds.Width - scrollableContent.Right + (IsVScrollRequired || VScrollVisibilityWhenUnused != XScrollBarVisibility.Hidden ? VScroll.Width : 0);
			int toMinusHeight = LocalBounds.Height - scrollableContent.Bottom + (IsHScrollRequired || HScrollVisibilityWhenUnused != XScrollBarVisibility.Hidden ? HScroll.Height : 0);
			Padding32 newPadding = new Padding32(toMinusX, toMinusY, toMinusWidth, toMinusHeight);
			LayoutPaddingAdvice -= CurrentLayoutPaddingAdvice;
			CurrentLayoutPaddingAdvice = (view, proceed) => newPadding;
			LayoutPaddingAdvice += CurrentLayoutPaddingAdvice;

			if (!InvalidatingPositionAfterLayout)
			{
				// During a layout pass the invalidation is deferred to a one-shot LayoutFinished
				// handler that unsubscribes itself. Each call made during the pass adds its own
				// handler.
				if (Window != null && Window.LayoutManager.IsLayoutPerforming)
				{
					EventHandler layoutFinished = null;
					layoutFinished = (a, b) =>
					{
						Window.LayoutManager.LayoutFinished -= layoutFinished;
						InvalidatingPositionAfterLayout = true;
						try
						{
							InvalidatePosition();
						}
						finally
						{
							InvalidatingPositionAfterLayout = false;
						}
					};
					Window.LayoutManager.LayoutFinished += layoutFinished;
				}
				else
				{
					InvalidatePosition();
				}
			}
		}

		/// <summary>
		/// Set while the deferred invalidation runs, so nested calls only swap the advice without
		/// invalidating again.
		/// </summary>
		bool InvalidatingPositionAfterLayout;

		#endregion

	}
}
