using System;
using System.ComponentModel;

using Skybound.Responsive;

namespace Skybound.XApp {
    /// <summary>
    /// The native window implementation calls these members to report system-side changes back to
    /// the toolkit.
    /// </summary>
    public interface IXNativeWindowInterface : IComponent, IDisposable {
        void RepositionNativeGuests();
        void NotifyBoundsChanged(int x, int y, int width, int height, XWindowState windowState);
        void NotifyDraw(CreateDrawEventArgs createEventArgs, PointD contextOrigin, Region32 contextClipRegion);
        void NotifyIsActivatedChanged(bool activated);
        void NotifyClosed();
        /// <summary>
        /// A true answer means the toolkit takes the close over (its closing handlers may still
        /// cancel it, and it hides the window itself), so the native close must not go ahead; a
        /// false answer lets the native close go ahead.
        /// </summary>
        bool NotifyClosing();
        void NotifyNativeGuestFocused(object nativeGuest);
        void NotifyIsResizingChanged(bool resizing);
        void NotifyIsMovingChanged(bool moving);
        void NotifyIsFullScreenChanged(bool fullscreen);

        /// <summary>
        /// Returns the drag effect to show for the current point. allowedEffects limits the result,
        /// and effects is the toolkit's proposed choice.
        /// </summary>
        XDragEffects ProcessDragOverEvent(
            // event
            XEvent dragEvent,
            // expensive data to process the event
            Point32 windowPoint,
            KeyModifiers modifierKeys,
            IXDataStore data,
            // user selected effects and drag source options
            XDragEffects allowedEffects,
            // effects chosen by user interface
            XDragEffects effects
        );
        /// <summary>
        /// Returns whether the drag should continue, drop or cancel, given the key state, an Escape
        /// press and the action proposed so far.
        /// </summary>
        XDragAction ProcessDragSourceFeedbackEvent(Point32 screenPoint, KeyModifiers modifierKeys,
            bool escapePressed, XDragAction action);
    }
}
