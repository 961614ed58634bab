/*
 * Carries a mouse event's identity, screen location, buttons and scroll distance as read-only
 * values, plus a settable SuppressMouseEvent flag.
 */
using System;
using Skybound.Responsive;

namespace Skybound.XApp
{
	public class XFilterMouseEventArgs : EventArgs
	{
		public XFilterMouseEventArgs(XEvent evnt, Point32 screenLocation, XMouseButtons buttons, Point32 scrollDistance)
		{
			Event = evnt;
			ScreenLocation = screenLocation;
			Buttons = buttons;
			ScrollDistance = scrollDistance;
		}

		public XEvent Event { get; private set; }
		public Point32 ScreenLocation { get; private set; }
		public XMouseButtons Buttons { get; private set; }
		public Point32 ScrollDistance { get; private set; }

		public bool SuppressMouseEvent { get; set; }
	}
}
