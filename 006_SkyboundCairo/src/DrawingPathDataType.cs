using System.Linq;

namespace Skybound.Cairo
{
	/// <summary>
	/// Defines path drawing operations.
	/// </summary>
	public enum DrawingPathDataType
	{
		/// <summary>
		/// A move-to operation, changes the current path position.
		/// </summary>
		MoveTo = 0,
		
		/// <summary>
		/// A line-to operation, adds a line segment to the path.
		/// </summary>
		LineTo = 1,
		
		/// <summary>
		/// A Bézier control point operation, adds a cubic Bézier spline to the path from the current
		/// point to the given end point.
		/// </summary>
		CurveTo = 2,
		
		/// <summary>
		/// Closes the current subpath by drawing a line from the last current point back to
		/// the subpath’s starting point.
		/// </summary>
		ClosePath = 3
	}
}
