using System.Linq;

namespace Skybound.Cairo
{
	/// <summary>
	/// Defines line joining types.
	/// </summary>
	public enum LineJoin
	{
		/// <summary>
		/// Use a sharp (angled) corner.
		/// </summary>
		Miter,
		
		/// <summary>
		/// Use a rounded join.
		/// </summary>
		Round,
		
		/// <summary>
		/// Use a cut-off join, the join is cut off at half the line width from the joint point.
		/// </summary>
		Bevel
	}
}
