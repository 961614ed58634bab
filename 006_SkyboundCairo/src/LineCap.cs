namespace Skybound.Cairo
{
	/// <summary>
	/// Defines line ending types.
	/// </summary>
	public enum LineCap
	{
		/// <summary>
		/// Start/stop the line exactly at the start/end point.
		/// </summary>
		Butt,
		
		/// <summary>
		/// Use a round ending, the center of the circle is the end point.
		/// </summary>
		Round,

		/// <summary>
		/// Extend the line past the end point by half the line width. The square covers the end point.
		/// </summary>
		Square
	}
}
