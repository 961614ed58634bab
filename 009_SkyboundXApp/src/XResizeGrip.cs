/*
 * Turns left-button drags on a grip into resize amounts for the edges its Alignment names. A left
 * press sets IsResizing and raises ResizeStarted. Each move with the left button captured turns
 * the drag offset into a Padding32, raising ResizeValuesChanged when it differs. A change away
 * from a left-click capture ends the resize; the grip itself moves nothing.
 */
using System;
using Skybound;
using Skybound.Responsive;

namespace Skybound.XApp
{
	public class XResizeGrip : XVisual
	{
		private RectAlignment _Alignment;

		/// <summary>
		/// One flag key serves the whole type; each instance reads and writes its own IsResizing
		/// bit through GetFlag and SetFlag.
		/// </summary>
		private static readonly KeyValueComponent.Flag IsResizingFlag = KeyValueComponent.Flag.Create(typeof(XResizeGrip));

		public XResizeGrip()
			: base()
		{
		}

		public RectAlignment Alignment
		{
			get
			{
				return _Alignment;
			}

			set
			{
				_Alignment = value;
			}
		}

		public static XCursor GetCursorForAlignment(RectAlignment alignment)
		{
			switch (alignment)
			{
				case RectAlignment.TopLeft: return XCursor.SizeTopLeft;
				case RectAlignment.TopCenter: return XCursor.SizeTop;
				case RectAlignment.TopRight: return XCursor.SizeTopRight;
				case RectAlignment.MiddleLeft: return XCursor.SizeLeft;
				case RectAlignment.MiddleCenter: return XCursor.SizeAll;
				case RectAlignment.MiddleRight: return XCursor.SizeRight;
				case RectAlignment.BottomLeft: return XCursor.SizeBottomLeft;
				case RectAlignment.BottomCenter: return XCursor.SizeBottom;
				case RectAlignment.BottomRight: return XCursor.SizeBottomRight;
				// Any value other than the nine named alignments falls back to the ordinary
				// pointer.
				default: return XCursor.Pointer;
			}
		}

		public bool IsResizing { get { return GetFlag(IsResizingFlag); } private set { SetFlag(IsResizingFlag, value); } }

		protected override void OnMouseQuery(XMouseQueryEventArgs e)
		{
			base.OnMouseQuery(e);
			// Set after the base call so the alignment cursor overrides whatever the base chose.
			e.Cursor = XResizeGrip.GetCursorForAlignment(Alignment);
		}

		protected override void OnMouseDown(XMouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.IsLeftClick())
			{
				this.IsResizing = true;
				OnResizeStarted(EventArgs.Empty);
			}
		}

		private bool WasMouseCaptureLeftClick = false;

		protected override void OnMouseCaptureButtonChanged(EventArgs e)
		{
			// The previous state is read before being overwritten, so the resize ends when a
			// capture that was a left click changes.
			var wasMouseCaptureLeftClick = WasMouseCaptureLeftClick;

			WasMouseCaptureLeftClick = this.MouseCaptureButton.IsLeftClick(this.MouseCaptureKeyModifiers);
			if (this.IsResizing && wasMouseCaptureLeftClick)
			{
				this.IsResizing = false;
				OnResizeEnded(EventArgs.Empty);
			}
			
			base.OnMouseCaptureButtonChanged(e);
		}

		protected override void OnMouseMove(XMouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (this.MouseCaptureButton.IsLeftClick(this.MouseCaptureKeyModifiers))
			{
				SetResizeValues(Alignment, e.DragOffset);
			}
		}

		public event EventHandler ResizeStarted;
		protected virtual void OnResizeStarted(EventArgs e)
		{
			if (ResizeStarted != null) { ResizeStarted(this, e); }
		}

		public event EventHandler ResizeValuesChanged;
		protected virtual void OnResizeValuesChanged(EventArgs e)
		{
			if (ResizeValuesChanged != null) { ResizeValuesChanged(this, e); }
		}

		public event EventHandler ResizeEnded;
		protected virtual void OnResizeEnded(EventArgs e)
		{
			if (ResizeEnded != null) { ResizeEnded(this, e); }
		}
		
		private Padding32 _ResizeValues = new Padding32();
		public Padding32 ResizeValues { get { return _ResizeValues; } }

		public void SetResizeValues(RectAlignment alignment, Point32 dragOffset)
		{
			// Top and left edges grow when dragged toward negative coordinates, so their offsets
			// are negated. For BottomRight, a drag of (5, -3) gives Right 5 and Bottom -3; edges
			// whose tests fail stay 0.
			Padding32 rv = Padding32.Empty;
			if (alignment.IsTop())
				rv.Top = -dragOffset.Y;
			else if (alignment.IsBottom())
				rv.Bottom = dragOffset.Y;

			if (alignment.IsLeft())
				rv.Left = -dragOffset.X;
			else if (alignment.IsRight())
				rv.Right = dragOffset.X;

			SetResizeValues(rv, true);
		}

		public void SetResizeValues(Padding32 resizeValues, bool raiseChangedEvent)
		{
			// Equal values are ignored; passing false stores a new value without raising
			// ResizeValuesChanged.
			if (_ResizeValues != resizeValues)
			{
				_ResizeValues = resizeValues;
				if (raiseChangedEvent)
				{
					OnResizeValuesChanged(EventArgs.Empty);
				}
			}
		}
	}
}
