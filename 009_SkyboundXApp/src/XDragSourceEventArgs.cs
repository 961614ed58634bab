/*
 * Defines the event arguments sent to a drag source. One type is used while the drag is in
 * progress, where handlers may change Action. The other is used when it completes, carrying the
 * final effect.
 */
using System;

namespace Skybound.XApp
{
	public class XDragSourceEventArgs : XReviewEventArgs
	{
		/// <summary>
		/// Action starts at the default action. Handlers may overwrite it after looking at
		/// EscapePressed and MouseLocation.
		/// </summary>
		public XDragSourceEventArgs(XVisual target, XEvent eventKind, XEventPhase eventPhase, IXDataStore data, bool escapePressed, Point32 screenPoint, XDragAction defaultAction)
			: base(target, eventKind, eventPhase)
		{
			this.Data = data;
			this.MouseLocation = screenPoint;
			this.EscapePressed = escapePressed;
			this.Action = defaultAction;
		}
		
		public IXDataStore Data { get; private set; }
		public Point32 MouseLocation { get; private set; }
		public bool EscapePressed { get; private set; }
		public XDragAction Action { get; set; }
	}

	/// <summary>
	/// Sent when the drag ends. Effect is read-only and reports the result of the drop.
	/// </summary>
	public class XDragSourceCompleteEventArgs : XReviewEventArgs
	{
		public XDragSourceCompleteEventArgs(XVisual target, XEvent eventKind, XEventPhase eventPhase, IXDataStore data, XDragEffects effect)
			: base(target, eventKind, eventPhase)
		{
			this.Data = data;
			this.Effect = effect;
		}
		
		public IXDataStore Data { get; private set; }
        public XDragEffects Effect { get; private set; }
	}
}
