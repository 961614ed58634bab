using System;

namespace Skybound
{
	/// <summary>
	/// The value of one channel (in 256ths) at an offset (0 to 1) along a one-dimensional gradient.
	/// </summary>
	[Serializable]
	public struct GradientStop1D
	{
		public double Offset { get; set; }

		public double Value { get; set; }
	}
}
