using System;
using System.Threading.Tasks;

namespace Skybound.XApp
{
	/// <summary>
	/// Platform window behind a view; bounds are in screen coordinates.
	/// </summary>
	public interface IXNativeWindow
	{
		IntPtr Handle { get; }

		IXNativeWindowInterface Interface { get; }

		void SetBounds(Rect32 screenBounds);

		/// <summary>Scrolls the contents of the window so it can be repainted more quickly
		/// instead of requiring an entirely new redraw.</summary>
		/// <param name="scroll">The rectangle that should be scrolled.</param>
		/// <param name="offset">The vector from the source to destination of the scrolled pixels.</param>
		/// <param name="clip">The area on the window that can contain the scrolled contents.</param>
		bool ScrollWindow(Rect32 scroll, Point32 offset, Rect32 clip);
		void RequestRepaint(Rect32 invalidRect);
		void RepaintNow();
		void Hide();

		/// <summary>
		/// Completes with the effect the drop target chose, one of allowedEffects.
		/// </summary>
		Task<XDragEffects> DoDragDrop(IXDataStore dataStore, XDragEffects allowedEffects);
	}
}
