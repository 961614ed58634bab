using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
	/// <summary>
	/// Specifies platform-specific drawing operations used by Cairo rendering.
	/// </summary>
	public interface ICairoPlatform
	{
		Surface CreateSurface(int width, int height, SurfaceContent contentType);

		XCursor CreateCursor(XCursorID cursorId, ImageSurface overlay, RectAlignment overlayAlign);

		void DrawCursor(XCursor cursor, Surface surface, int x, int y);

		/// <summary>
		/// nativeWindow is typed as object so each platform can pass its own window type;
		/// sourceRect and destRect relate regions onto dest.
		/// </summary>
		void DrawNativeWindow(object nativeWindow, Surface dest, Rect32 sourceRect, Rect32 destRect);
	}
}
