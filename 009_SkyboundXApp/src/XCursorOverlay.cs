/*
 * Provides an alpha-blended overlay window that takes no input and holds a background cursor and a
 * drawing offset. Changing either value requests a repaint, and setting an equal value does
 * nothing.
 */
using Skybound.Responsive;

namespace Skybound.XApp
{
	public class XCursorOverlay : XOverlay
	{
		private XCursor _BackgroundCursor;
		private PointD _DrawingOffset;

		public XCursorOverlay()
            : base(XWindowInputKind.None, XWindowSurfaceKind.Alpha)
        {
        }

		public XCursor BackgroundCursor
		{
			get { return _BackgroundCursor; }
			set
			{
				if (_BackgroundCursor != value)
				{
					_BackgroundCursor = value;
					RequestRepaint();
				}
			}
		}

        public PointD DrawingOffset
        {
            get { return _DrawingOffset; }
            set
            {
                if (_DrawingOffset != value)
                {
                    _DrawingOffset = value;
                    RequestRepaint();
                }
            }
        }
	}
}
