/*
 * A view that holds an image, an alignment for it and a background brush, each raising its own
 * change event only when the stored value actually changes. Handlers live in the inherited Events
 * list under private static key objects, one per event. Changing the image invalidates the view's
 * position, while alignment and brush changes only request a repaint.
 */
using System;
using Skybound.ApplicationServices;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective;

namespace Skybound.XApp
{
	public class XImageView : XView
	{
		/// <summary>
		/// Each event needs its own key instance, because the Events list tells keys apart by
		/// identity.
		/// </summary>
		private static readonly object ImageChangedEvent = new object();
		private static readonly object ImageAlignmentChangedEvent = new object();
		private static readonly object BackBrushChangedEvent = new object();

		private IXImage _Image;
		private RectAlignment _ImageAlignment;
		private Brush _BackBrush;

		public IXImage Image
		{
			get { return _Image; }
			set
			{
				// Compares by reference, so assigning another instance re-runs layout and raises
				// the event even if it holds an equal image; reassigning the same instance does
				// nothing.
				if (ReferenceEquals(_Image, value) == false)
				{
					_Image = value;

					InvalidatePosition();

					OnImageChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler ImageChanged
		{
			add
			{
				Events.AddHandler(ImageChangedEvent, value);
			}
			remove
			{
				Events.RemoveHandler(ImageChangedEvent, value);
			}
		}

		protected virtual void OnImageChanged(EventArgs e)
		{
			if (Events[ImageChangedEvent] != null)
				(Events[ImageChangedEvent] as EventHandler)(this, e);
		}

		public RectAlignment ImageAlignment
		{
			get { return _ImageAlignment; }
			set
			{
				if (_ImageAlignment != value)
				{
					_ImageAlignment = value;

					RequestRepaint();

					OnImageAlignmentChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler ImageAlignmentChanged
		{
			add
			{
				Events.AddHandler(ImageAlignmentChangedEvent, value);
			}
			remove
			{
				Events.RemoveHandler(ImageAlignmentChangedEvent, value);
			}
		}

		protected virtual void OnImageAlignmentChanged(EventArgs e)
		{
			if (Events[ImageAlignmentChangedEvent] != null)
				(Events[ImageAlignmentChangedEvent] as EventHandler)(this, e);
		}

		public Brush BackBrush
		{
			get { return _BackBrush; }
			set
			{
				if (_BackBrush != value)
				{
					_BackBrush = value;

					RequestRepaint();

					OnBackBrushChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler BackBrushChanged
		{
			add { Events.AddHandler(BackBrushChangedEvent, value); }
			remove { Events.RemoveHandler(BackBrushChangedEvent, value); }
		}

		protected virtual void OnBackBrushChanged(EventArgs e)
		{
			// Reads the delegate once, so the null check and the call use the same handler.
			var handler = Events[BackBrushChangedEvent] as EventHandler;
			if (handler != null)
				handler(this, e);
		}
	}
}
