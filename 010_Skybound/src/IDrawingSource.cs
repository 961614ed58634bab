namespace Skybound
{
	/// <summary>
	/// Marks an object that can be set as the source of a drawing context, such as a brush, a
	/// color, a pattern or a surface. <see cref="DrawingSource.SetSourceOn"/> hands it to the
	/// registered handlers.
	/// </summary>
	public interface IDrawingSource
	{
	}
}
