/*
 * Carries a drag-over event as mouse arguments plus the drag source, data and effects.
 * AllowedEffects is fixed, and Effect starts at the default effects for handlers to change.
 */
namespace Skybound.XApp
{
	public class XDragOverEventArgs : XMouseEventArgs
	{
		/// <summary>
		/// The scroll distance passed to the mouse base class is always empty, because a drag-over
		/// has no wheel movement.
		/// </summary>
		public XDragOverEventArgs(XVisual target, XEvent eventKind, XEventPhase eventPhase, Point32 windowPoint, Point32 locationDelta, XMouseButtons mouseButtons, XVisual sourceVisual, IXDataStore data, XDragEffects allowedEffects, XDragEffects defaultEffects, Responsive.KeyModifiers keyModifiers)
            : base(target, eventKind, eventPhase, windowPoint, locationDelta, mouseButtons, Point32.Empty, keyModifiers)
		{
			this.SourceVisual = sourceVisual;
			this.Data = data;
			this.AllowedEffects = allowedEffects;
			this.Effect = defaultEffects;
		}

		public XVisual SourceVisual { get; private set; }
		public IXDataStore Data { get; private set; }
		public XDragEffects AllowedEffects { get; private set; }
		public XDragEffects Effect { get; set; }
	}
}
