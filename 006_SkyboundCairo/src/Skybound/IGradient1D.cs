using System.Collections.Generic;

namespace Skybound
{
	/// <summary>
	/// Defines the structure for a one-dimensional gradient.
	/// </summary>
	public interface IGradient1D
	{
		/// <summary>
		/// Gets the color model of the <see cref="IGradient1D"/>.
		/// </summary>
		ColorModel ColorModel { get; }
		
		/// <summary>
		/// Gets the normalized positions and opacities of the gradient.
		/// </summary>
		IEnumerable<GradientStop1D> GetAlphaStops();
		
		/// <summary>
		/// Gets the normalized positions and channel values of the specified <see cref="ColorChannel"/>.
		/// </summary>
		IEnumerable<GradientStop1D> GetChannelStops(ColorChannel channel);
	}
}
