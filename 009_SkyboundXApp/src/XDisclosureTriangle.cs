/*
 * Draws a disclosure triangle with an open/closed state and a pointing direction for each state,
 * and toggles that state when it is left-clicked. Each setter acts only on a real change: it
 * updates the stored value, requests a repaint, and then raises its change event through the
 * shared Events list.
 */
using System;

namespace Skybound.XApp
{
	public class XDisclosureTriangle : XVisual
	{
		private static readonly Object ClosedDirectionChangedEvent = new Object();
		private static readonly object OpenDirectionProperty = new Object();
		private static readonly object OpenDirectionChangedEvent = new Object();
		private static readonly Skybound.Responsive.KeyValueComponent.Flag IsOpenFlag = Skybound.Responsive.KeyValueComponent.Flag.Create(typeof(XDisclosureTriangle));
		private static readonly Object IsOpenChangedEvent = new Object();

		public XDisclosureTriangle()
		{
		}

		/// <summary>
		/// Used when the triangle is closed; it starts pointing right.
		/// </summary>
		private Direction _ClosedDirection = Direction.Right;

		public Direction ClosedDirection
		{
			get
			{
				return _ClosedDirection;
			}

			set
			{
				if (_ClosedDirection != value)
				{
					_ClosedDirection = value;
					RequestRepaint();
					OnClosedDirectionChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler ClosedDirectionChanged
		{
			add
			{
				Events.AddHandler(ClosedDirectionChangedEvent, value);
			}

			remove
			{
				Events.RemoveHandler(ClosedDirectionChangedEvent, value);
			}
		}

		protected virtual void OnClosedDirectionChanged(EventArgs e)
		{
			if (Events[ClosedDirectionChangedEvent] != null)
			{
				(Events[ClosedDirectionChangedEvent] as EventHandler).Invoke(this, e);
			}
		}

		public Direction OpenDirection
		{
			get
			{
				return GetProperty(OpenDirectionProperty, Direction.Up);
			}

			set
			{
				// The repaint and the event happen only when SetProperty reports that the stored
				// value changed; Direction.Up is passed as the default.
				if (SetProperty(OpenDirectionProperty, value, Direction.Up))
				{
					RequestRepaint();
					OnOpenDirectionChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler OpenDirectionChanged
		{
			add
			{
				Events.AddHandler(OpenDirectionChangedEvent, value);
			}

			remove
			{
				Events.RemoveHandler(OpenDirectionChangedEvent, value);
			}
		}

		protected virtual void OnOpenDirectionChanged(EventArgs e)
		{
			if (Events[OpenDirectionChangedEvent] != null)
			{
				(Events[OpenDirectionChangedEvent] as EventHandler).Invoke(this, e);
			}
		}
	
		public bool IsOpen
        {
            get
            {
                return GetFlag(IsOpenFlag);
            }

            set
            {
                // Setting IsOpen from code tags the change as Programmatic, while clicks use
                // UserInteraction, so IsOpenChanged handlers can tell the two apart.
                SetIsOpen(value, XEventOrigin.Programmatic);
            }
        }

		public void SetIsOpen(bool value, XEventOrigin origin)
		{
			if (GetFlag(IsOpenFlag) != value)
			{
				// The flag is written before the event is raised, so handlers that read IsOpen see
				// the new state.
				SetFlag(IsOpenFlag, value);
				RequestRepaint();
				OnIsOpenChanged(new XEventOriginEventArgs(origin));
			}
		}

		public event EventHandler<XEventOriginEventArgs> IsOpenChanged
		{
			add
			{
				Events.AddHandler(IsOpenChangedEvent, value);
			}

			remove
			{
				Events.RemoveHandler(IsOpenChangedEvent, value);
			}
		}

		protected virtual void OnIsOpenChanged(XEventOriginEventArgs e)
		{
			if (Events[IsOpenChangedEvent] != null)
			{
				(Events[IsOpenChangedEvent] as EventHandler<XEventOriginEventArgs>).Invoke(this, e);
			}
		}

	    protected override void OnMouseDown(XMouseEventArgs e)
        {
            // The base class runs first, so if it marks the event handled, the click does not
            // toggle the triangle.
            base.OnMouseDown(e);
            if (!e.Handled && e.IsLeftClick())
			{
				SetIsOpen(!IsOpen, XEventOrigin.UserInteraction);
			}
        }	
	}
}
