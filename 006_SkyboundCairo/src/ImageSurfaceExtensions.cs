/*
 * Null-tolerant size helpers: a null surface yields Size32.Empty or Rect32.Empty; otherwise it
 * yields its width and height, with the rectangle at origin 0,0.
 */
namespace Skybound.Cairo {
	public static class ImageSurfaceExtensions {
		public static Size32 GetSizeOrEmpty(this ImageSurface imageSurface) {
			return imageSurface==null ? Size32.Empty : new Size32(imageSurface.Width, imageSurface.Height);
		}
		public static Rect32 GetRectOrEmpty(this ImageSurface imageSurface) {
			return imageSurface==null ? Rect32.Empty : new Rect32(0, 0, imageSurface.Width, imageSurface.Height);
		}
	}
}
