namespace Skybound.Cairo
{
	/// <summary>
	/// Defines the types of <see cref="Pattern"/>.
	/// </summary>
	public enum PatternType
	{
		/// <summary>
		/// The pattern is a single color.
		/// </summary>
		Solid,
		
		/// <summary>
		/// The pattern is a <see cref="Surface"/> object.
		/// </summary>
		Surface,

		/// <summary>
		/// The pattern is a linear gradient.
		/// </summary>
		Linear,

		/// <summary>
		/// The pattern is a radial gradient.
		/// </summary>
		Radial
	}
}
