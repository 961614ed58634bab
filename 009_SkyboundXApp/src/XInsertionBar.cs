using System;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp 
{
	public class XInsertionBar : XVisual
	{
		public XInsertionBar()
		{
			//cause the window's bounds to update whenever the associated view's bounds change
			//but only while the insertion bar attached to the view is visible
			AttachedToViewChannel().SelectMany(v => WindowBoundsChannel(v))
				.Zip(InsertDirectionChannel(), (bounds, edge) => new { bounds, edge })
					.SubscribeLatest(opt =>
				{
					//if no value is present, hide it; while it is not visible, leave its position alone
					Hidden = !opt.HasValue;
					// A hidden bar keeps its last bounds. It only moves again once it is visible.
					if (!opt.HasValue || !IsVisible) return;

					var e = opt.GetValueOrDefault(null);
					var offsetBounds = e.bounds.AddLTRBCopy(
						EdgeAdjustment.Left,
						EdgeAdjustment.Top,
						EdgeAdjustment.Right,
						EdgeAdjustment.Bottom);

					//position the bar above the bounds if InsertEdge is top and so on
					if(e.edge == RectEdges.Left)
						WindowBounds = new Rect32(offsetBounds.X - MinimumSize.Width / 2, offsetBounds.Y, MinimumSize.Width, offsetBounds.Height);
					else if(e.edge == RectEdges.Right)
						WindowBounds = new Rect32(offsetBounds.Right - MinimumSize.Width / 2, offsetBounds.Y, MinimumSize.Width, offsetBounds.Height);
					else if(e.edge == RectEdges.Top)
						WindowBounds = new Rect32(offsetBounds.X, offsetBounds.Y - MinimumSize.Height / 2, offsetBounds.Width, MinimumSize.Height);
					else if(e.edge == RectEdges.Bottom)
						WindowBounds = new Rect32(offsetBounds.X, offsetBounds.Bottom - MinimumSize.Height / 2, offsetBounds.Width, MinimumSize.Height);
					else if(e.edge == RectEdges.None)
						Hidden = true;
				});
		}

		/// <summary>
		/// Returning false means no point counts as a child, so pointer events are not passed
		/// through to the child views.
		/// </summary>
		protected override bool IsChildAtPoint(Point32 offsetPoint)
		{
			//we never want pointer events for the insertion bar to go through the parent window and
			//down to its children
			return false;
		}

		protected override void OnDrawContent(XDrawEventArgs e)
		{
			base.OnDrawContent(e);
		}

		protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
		{
			base.OnOffsetBoundsChanged(e);
			// Only a size change triggers a repaint; moving the bar alone does not.
			if (Size != e.OldBounds.Size) RequestRepaint();
		}

		private static readonly object InsertEdgeChangedEvent = new object();
		private RectEdges _InsertEdge;

		public RectEdges InsertEdge
		{
			get { return _InsertEdge; }
			set
			{
				if (_InsertEdge != value)
				{
					_InsertEdge = value;
					OnInsertEdgeChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler InsertEdgeChanged
		{
			add { Events.AddHandler(InsertEdgeChangedEvent, value); }
			remove { Events.RemoveHandler(InsertEdgeChangedEvent, value); }
		}

		protected virtual void OnInsertEdgeChanged(EventArgs e)
		{
			if (Events[InsertEdgeChangedEvent] != null) ((EventHandler)Events[InsertEdgeChangedEvent])(this, e);
		}

		public IChannel<RectEdges> InsertDirectionChannel()
		{
			return Channel.Create(() => InsertEdge,
					e => InsertEdgeChanged += e, e => InsertEdgeChanged -= e);
		}

		private Size32 _MinimumSize = new Size32(1, 1);
		private XView _AttachedToView;
		private Padding32 _EdgeAdjustment;

		public XView AttachedToView
		{
			get { return _AttachedToView; }
			set
			{
				if (_AttachedToView != value)
				{
					_AttachedToView = value;
					OnAttachedToViewChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler AttachedToViewChanged;
		protected virtual void OnAttachedToViewChanged(EventArgs e)
		{
			if (AttachedToViewChanged != null) AttachedToViewChanged(this, e);
		}

		public IChannel<XView> AttachedToViewChannel()
		{
			return Channel.Create(() => AttachedToView,
					e => AttachedToViewChanged += e, e => AttachedToViewChanged -= e);
		}

		public Size32 MinimumSize
		{
			get { return _MinimumSize; }
			set
			{
				// Negative sizes are clamped to empty. Changing MinimumSize raises no event, so
				// the bar keeps its bounds until the next bounds or edge notification.
				value = Size32.Max(Size32.Empty, value);
				if (_MinimumSize != value)
				{
					_MinimumSize = value;
				}
			}
		}

		public Padding32 EdgeAdjustment
		{
			get { return _EdgeAdjustment; }
			set { _EdgeAdjustment = value; }
		}
	}
}
