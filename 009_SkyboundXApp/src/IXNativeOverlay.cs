/*
 * A native window shown over a parent with bounds, a byte opacity and a visible region.
 */
namespace Skybound.XApp
{
	public interface IXNativeOverlay : IXNativeWindow
	{
		void Show(IXNativeWindow parent, Rect32 bounds, byte opacity);
		void SetBounds(Rect32 bounds, byte opacity);
		void SetOpacity(byte opacity);
		void SetVisibleRegion(Region32 visibleRegion);
	}
}
