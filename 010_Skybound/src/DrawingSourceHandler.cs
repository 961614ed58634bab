namespace Skybound
{
	/// <summary>
	/// Sets <paramref name="source"/> on <paramref name="drawingContext"/> for painting
	/// <paramref name="area"/>, returning true if this handler knew the source and set it.
	/// </summary>
	public delegate bool DrawingSourceHandler(IDrawingSource source, IDrawingContext drawingContext, RectD area);
}
