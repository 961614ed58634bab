/*
 * Holds a background brush, a border brush and a set of border sides for a view. Each setter
 * stores a changed value, requests a repaint, then raises that property's changed event. Handlers
 * live in the inherited Events list under the static keys below, so unused events need no
 * per-instance field.
 */
using System;

using Skybound;

namespace Skybound.XApp
{
	public class XBackgroundView : XView
	{
		/// <summary>
		/// These objects serve only as lookup keys into each instance's Events list; all instances
		/// share the keys, while the handlers stored under them belong to one instance.
		/// </summary>
		private static readonly object BackBrushChangedEvent = new object();
		private static readonly object BorderBrushChangedEvent = new object();
		private static readonly object BorderSidesChangedEvent = new object();

		private Brush _BackBrush;
		private Brush _BorderBrush;
		private RectEdges _BorderSides;

		#region Public Properties

		public Brush BackBrush
		{
			get
			{
				return _BackBrush;
			}

			set
			{
				// Assigning the brush already held does nothing: no repaint and no event.
				if (_BackBrush != value)
				{
					_BackBrush = value;
					RequestRepaint();
					OnBackBrushChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler BackBrushChanged { add { this.Events.AddHandler(BackBrushChangedEvent, value); } remove { this.Events.RemoveHandler(BackBrushChangedEvent, value); } }
		protected virtual void OnBackBrushChanged(EventArgs e)
		{
			// Null here means no handler is registered under this key.
			var handler = (EventHandler)this.Events[BackBrushChangedEvent];
			if (handler != null) {
				handler(this, e);
			}
		}
	

		public Brush BorderBrush
		{
			get
			{
				return _BorderBrush;
			}

			set
			{
				if (_BorderBrush != value)
				{
					_BorderBrush = value;
					RequestRepaint();
					OnBorderBrushChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler BorderBrushChanged { add { this.Events.AddHandler(BorderBrushChangedEvent, value); } remove { this.Events.RemoveHandler(BorderBrushChangedEvent, value); } }
		protected virtual void OnBorderBrushChanged(EventArgs e)
		{
			var handler = (EventHandler)this.Events[BorderBrushChangedEvent];
			if (handler != null) {
				handler(this, e);
			}
		}
	

		public RectEdges BorderSides
		{
			get
			{
				return _BorderSides;
			}

			set
			{
				if (_BorderSides != value)
				{
					_BorderSides = value;
					RequestRepaint();
					OnBorderSidesChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler BorderSidesChanged { add { this.Events.AddHandler(BorderSidesChangedEvent, value); } remove { this.Events.RemoveHandler(BorderSidesChangedEvent, value); } }
		protected virtual void OnBorderSidesChanged(EventArgs e)
		{
			var handler = (EventHandler)this.Events[BorderSidesChangedEvent];
			if (handler != null) {
				handler(this, e);
			}
		}
	
		#endregion
	}
}
