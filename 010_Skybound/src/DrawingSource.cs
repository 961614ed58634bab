using System.Collections.Generic;

namespace Skybound
{
	/// <summary>
	/// Provides a facility for creating drawing sources with pluggable handling mechanisms.
	/// </summary>
	/// <remarks>
	/// This class is designed to be used for creating brushes,
	/// pens, fonts, images etc.
	/// </remarks>
	public static class DrawingSource
	{
		static List<DrawingSourceHandler> Handlers = new List<DrawingSourceHandler>();

		/// <summary>
		/// Adds a new drawing source handler.
		/// </summary>
		public static void AddHandler(DrawingSourceHandler handler)
		{
			Require.NotNull(handler, "handler");
			// Add and Remove lock on the type object, but SetSourceOn reads the list without this
			// lock.
			lock (typeof(DrawingSource))
			{
				Handlers.Add(handler);
			}
		}

		/// <summary>
		/// Removes the specified drawing source handler.
		/// </summary>
		public static void RemoveHandler(DrawingSourceHandler handler)
		{
			Require.NotNull(handler, "handler");
			lock (typeof(DrawingSource))
			{
				Handlers.Remove(handler);
			}
		}

		/// <summary>
		/// Sets the current drawing source in the drawing context using the specified drawing source object.
		/// </summary>
		public static bool SetSourceOn(IDrawingSource source, IDrawingContext drawingContext, RectD area)
		{
			// Handlers are tried in the order added; the first one returning true ends the search,
			// and true is returned only if one accepted.
			return Handlers.FindIndex(handler =>
				handler(source, drawingContext, area)
			) >= 0;
		}
	}
}
