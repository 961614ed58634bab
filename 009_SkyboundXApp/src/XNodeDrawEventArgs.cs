/*
 * Builds draw event args for a visual from an origin and a clip region.
 */
namespace Skybound.XApp
{
	public delegate XDrawEventArgs CreateDrawEventArgs(XVisual target, PointD drawingOrigin, Region32 clipRegion);
}
