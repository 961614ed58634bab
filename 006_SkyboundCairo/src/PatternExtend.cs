using System.Linq;

namespace Skybound.Cairo
{
	/// <summary>
	/// Defines types of repeats for <see cref="Pattern"/> when an attempt is made to use
	/// a pattern as a source for a drawing operation outside the bounds of the pattern.
	/// </summary>
	public enum PatternExtend
	{
		/// <summary>
		/// Pixels outside of the source pattern are fully transparent.
		/// </summary>
		None,

		/// <summary>
		/// The pattern is tiled by repeating.
		/// </summary>
		Repeat,

		/// <summary>
		/// The pattern is tiled by reflecting at the edges.
		/// </summary>
		Reflect,

		/// <summary>
		/// Pixels outside of the pattern copy the closest pixel from the source.
		/// </summary>
		Pad
	}
}
