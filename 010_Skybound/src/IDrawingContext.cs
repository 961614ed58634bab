namespace Skybound
{
	/// <summary>
	/// Marks a drawing context that a <see cref="DrawingSourceHandler"/> can set a source on.
	/// </summary>
	public interface IDrawingContext
	{
	}
}
