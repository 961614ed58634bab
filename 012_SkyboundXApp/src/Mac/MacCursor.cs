using AppKit;
using Skybound.MacLibrary.Quartz;

namespace Skybound.XApp.Mac
{
    internal sealed class MacCursor : XCursor
    {
        public MacCursor(XCursorID cursorId, NSCursor cursor)
            : base(cursorId)
        {
            NSCursor = cursor;
        }

        public NSCursor NSCursor { get; private set; }

        public override Size32 Size
        {
            // Size comes from the image, not the hot spot.
            get { return NSCursor.Image.Size.ToSize32(); }
        }

        public override Point32 FocalPoint
        {
            get { return NSCursor.HotSpot.ToPoint32(); }
        }

        public override void Set(IXNativeWindow window)
        {
            NSCursor.Set();

            // since macOS sucks and won't actually respect a cursor change if it only occurs programmatically instead of due
            // to a mouse move, so significantly shake the mouse virtually to make it work
            MacPlatform platform = XPlatform.Current as MacPlatform;
            // Inside mouse handling a real event is already being processed, so no synthetic move
            // is posted.
            if (!platform.IsProcessingMouseEvent)
            {
                // The event is posted at the current position, so the pointer does not move; the
                // move only makes the system apply the new image. The location is flipped because
                // Quartz events use a top-left origin.
                using (CGEvent ev = new CGEvent((CGEventSource)null, CGEventType.MouseMoved, NSEvent.CurrentMouseLocation.FlipY(), CGMouseButton.Left))
                {
                    ev.Post(CGEventTapLocation.HID);
                }
            }
        }
    }
}
