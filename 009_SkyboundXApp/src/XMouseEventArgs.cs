/*
 * Defines mouse event arguments and click-classification helpers. On OSX, a left click with
 * exactly Control held is reported as a right click and not as a left click. The args store the
 * window point and, at construction, also translate it into the target's local coordinates. They
 * can also derive screen position and drag offset from the target's window. A query subclass adds
 * outputs for a cursor and a hit-test result.
 */
using System;
using Skybound.Responsive;

namespace Skybound.XApp
{
    public static class XMouseButtonsExtensions
    {
        public static bool IsLeftClick(this XMouseButtons buttons, KeyModifiers keyModifiers)
        {
            // The button value must equal Left. On OSX, Left with exactly the Control modifier is
            // excluded, because IsRightClick counts it instead. Control combined with other
            // modifiers still counts as a left click.
            return buttons == XMouseButtons.Left && !(Platform.OS == PlatformOS.OSX && keyModifiers == KeyModifiers.Control);
        }

        public static bool IsRightClick(this XMouseButtons buttons, KeyModifiers keyModifiers)
        {
            return buttons == XMouseButtons.Right ||
                (Platform.OS == PlatformOS.OSX && buttons == XMouseButtons.Left && keyModifiers == KeyModifiers.Control);
        }

        public static bool IsLeftClick(this XMouseEventArgs e)
        {
            return e.Button.IsLeftClick(e.KeyModifiers);
        }

        public static bool IsRightClick(this XMouseEventArgs e)
        {
            return e.Button.IsRightClick(e.KeyModifiers);
        }
    }

    [Serializable]
	public class XMouseEventArgs : XReviewEventArgs
	{
		private Point32 _LocalLocation;
		private Point32 _WindowLocation;
		private XMouseButtons _Button;
		private Point32 _ScrollDistance;
		private Point32 _MoveOffset;
		private KeyModifiers _KeyModifiers;

		public XMouseEventArgs(XVisual target, XEvent eventKind, XEventPhase phase, Point32 windowPoint, Point32 moveOffset, XMouseButtons button, Point32 scrollDistance, KeyModifiers keyModifiers)
			: base(target, eventKind, phase)
		{
			// The local location is computed once here, so the target must not be null when the
			// args are created.
			this._LocalLocation = target.Translate(XTranslation.WindowToLocal, windowPoint);
			this._WindowLocation = windowPoint;
			this._MoveOffset = moveOffset;
			this._Button = button;
			this._ScrollDistance = scrollDistance;
			this._KeyModifiers = keyModifiers;
		}

		public Point32 LocalLocation
		{
			get { return _LocalLocation; }
		}

		public Point32 WindowLocation
		{
			get { return _WindowLocation; }
		}

		public Point32 GetScreenLocation()
		{
			// Without a target or window there is nothing to translate against, so the window
			// location is returned unchanged.
			if (Target != null && Target.Window != null) return Target.Translate(XTranslation.WindowToScreen, WindowLocation);
			return WindowLocation;
		}

		public XMouseButtons Button
		{
			get { return _Button; }
		}

		public Point32 ScrollDistance
		{
			get { return _ScrollDistance; }
		}

		public Point32 MoveOffset
		{
			get { return _MoveOffset; }
		}

		public Point32 DragOffset
		{
			get 
			{
				// Only meaningful while this target holds the window's mouse capture; otherwise it
				// is empty. For example, a window location of (120,80) with capture taken at
				// (100,50) gives (20,30).
				if (Target == null || Target.Window == null || Target.Window.MouseCaptureDescendant != Target) return Point32.Empty;
				return WindowLocation - Target.Window.MouseCaptureLocation;
			}
		}

		public KeyModifiers KeyModifiers
		{
			get { return _KeyModifiers; }
		}
	}

	[Serializable]
	public class XMouseQueryEventArgs : XMouseEventArgs
	{
		/// <summary>
		/// Query events carry no movement, so the move offset is always empty.
		/// </summary>
		public XMouseQueryEventArgs(XVisual target, XEvent eventKind, XEventPhase phase, Point32 windowPoint, XMouseButtons buttons, Point32 scrollDistance, KeyModifiers keyModifiers)
			: base(target, eventKind, phase, windowPoint, Point32.Empty, buttons, scrollDistance, keyModifiers)
		{
		}

		/// <summary>
		/// Cursor and HitTestResult start unset and are filled in by handlers answering the query.
		/// </summary>
		public XCursor Cursor { get; set; }
		public XMouseHitTest HitTestResult { get; set; }
	}
}
