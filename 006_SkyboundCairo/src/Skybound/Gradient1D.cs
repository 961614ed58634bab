using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound
{
	/// <summary>
	/// Samples one-dimensional gradients.
	/// </summary>
	public static class Gradient1D
	{
		/// <summary>
		/// Samples the channel given by <paramref name="stops"/> at <paramref name="length"/>
		/// evenly spaced offsets from 0 to 1. Between two stops the value moves by
		/// <paramref name="falloff"/> of the fraction of the way from one to the other; before the
		/// first stop and after the last it holds their values, and with no stops it is
		/// <paramref name="defaultValue"/>.
		/// </summary>
		public static double[] InterpolateColorValues(IEnumerable<GradientStop1D> stops, double defaultValue, Func<double, double> falloff, int length)
		{
			var sorted = (stops ?? Enumerable.Empty<GradientStop1D>()).OrderBy(stop => stop.Offset).ToArray();
			var values = new double[length];
			for (int i = 0; i < length; i++)
			{
				double offset = length == 1 ? 0 : i / (double)(length - 1);
				if (sorted.Length == 0)
					values[i] = defaultValue;
				else if (offset <= sorted[0].Offset)
					values[i] = sorted[0].Value;
				else if (offset >= sorted[sorted.Length - 1].Offset)
					values[i] = sorted[sorted.Length - 1].Value;
				else
				{
					int next = 1;
					while (sorted[next].Offset < offset)
						next++;
					GradientStop1D a = sorted[next - 1], b = sorted[next];
					double fraction = (offset - a.Offset) / (b.Offset - a.Offset);
					values[i] = a.Value + (b.Value - a.Value) * falloff(fraction);
				}
			}
			return values;
		}
	}
}
