/*
 * An image that reports its size and draws into given bounds.
 */
namespace Skybound.XApp
{
	public interface IXImage
	{
		Size32 Size { get; }
		void Draw(object drawingSurface, RectD bounds, double alpha = 256, XThemeFlags flags = XThemeFlags.None);
	}
}
