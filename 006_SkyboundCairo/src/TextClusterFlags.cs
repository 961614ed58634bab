using System.Linq;

namespace Skybound.Cairo
{
	/// <summary>
	/// Directs the rendering of a cluster of glyphs to a <see cref="Surface"/>.
	/// </summary>
	public enum TextClusterFlags
	{
		/// <summary>
		/// The clusters map to the glyphs from start to end.
		/// </summary>
		None,
		
		/// <summary>
		/// The clusters map to the glyphs from end to start.
		/// </summary>
		Backward
	}
}
