/*
 * Event argument types for bounds and window changes. Each type keeps its constructor values in
 * read-only properties: the previous bounds, their source and the child-update flag, or the
 * previous window.
 */
using System;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp
{
	public class XBoundsChangedEventArgs : EventArgs
	{
		public XBoundsChangedEventArgs(Rect32 oldBounds, XBoundsChangedSource source, bool updateChildrenImmediately)
		{
			OldBounds = oldBounds;
			Source = source;
			UpdateChildrenImmediately = updateChildrenImmediately;
		}

		public Rect32 OldBounds
		{
			get;
			private set;
		}

		public XBoundsChangedSource Source
		{
			get;
			private set;
		}

		public bool UpdateChildrenImmediately
		{
			get;
			private set;
		}
	}

	public class XWindowChangedEventArgs : EventArgs
	{
		public XWindowChangedEventArgs(XWindow oldWindow)
		{
			OldWindow = oldWindow;
		}

		public XWindow OldWindow
		{
			get;
			private set;
		}
	}
}
