namespace Skybound.Cairo
{
	/// <summary>
	/// Defines filters used for resampling.
	/// </summary>
	public enum PatternFilter
	{
		/// <summary>
		/// A high-performance filter with quality similar to <see cref="Nearest"/>.
		/// </summary>
		Fast,
		
		/// <summary>
		/// A reasonable-performance filter with quality similar to <see cref="Bilinear"/>.
		/// </summary>
		Good,

		/// <summary>
		/// The highest-quality available, performance may not be suitable for interactive use.
		/// </summary>
		Best,

		/// <summary>
		/// Nearest-neighbor filtering.
		/// </summary>
		Nearest,
		
		/// <summary>
		/// Linear interpolation in two dimensions.
		/// </summary>
		Bilinear,
		
		/// <summary>
		/// This filter value is currently unimplemented, and should not be used in current code.
		/// </summary>
		Gaussian
	}
}
