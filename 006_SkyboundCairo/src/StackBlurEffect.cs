using System;

namespace Skybound.Cairo
{
	/// <summary>
	/// Blurs pixels with a triangular (stack) kernel: each pixel becomes the average of its
	/// neighbours within the radius, weighted from radius + 1 at the center down to 1 at the edge.
	/// Pixels beyond the slice count as transparent.
	/// </summary>
	public sealed class StackBlurEffect : BitmapEffect
	{
		public StackBlurEffect(int radius)
			: this(radius, radius)
		{
		}

		public StackBlurEffect(int radiusX, int radiusY)
		{
			if (radiusX < 0) throw new ArgumentOutOfRangeException("radiusX");
			if (radiusY < 0) throw new ArgumentOutOfRangeException("radiusY");

			this.RadiusX = radiusX;
			this.RadiusY = radiusY;
		}

		public int RadiusX { get; private set; }

		public int RadiusY { get; private set; }

		protected unsafe override void PreclippedApply(BitmapSlice source, BitmapSlice dest)
		{
			int width = dest.Width, height = dest.Height;
			var pixels = new uint[width * height];
			for (int y = 0; y < height; y++)
			{
				uint* row = (uint*)((byte*)source.Scan0 + y * source.Stride);
				for (int x = 0; x < width; x++)
					pixels[y * width + x] = row[x];
			}

			BlurLines(pixels, width, height, 1, width, RadiusX);
			BlurLines(pixels, height, width, width, 1, RadiusY);

			for (int y = 0; y < height; y++)
			{
				uint* row = (uint*)((byte*)dest.Scan0 + y * dest.Stride);
				for (int x = 0; x < width; x++)
					row[x] = pixels[y * width + x];
			}
		}

		/// <summary>
		/// Blurs <paramref name="lines"/> lines of <paramref name="length"/> pixels each; pixel i of
		/// line n is at n * lineStep + i * step.
		/// </summary>
		static void BlurLines(uint[] pixels, int length, int lines, int step, int lineStep, int radius)
		{
			if (radius == 0)
				return;

			int totalWeight = (radius + 1) * (radius + 1);
			var line = new uint[length];
			for (int n = 0; n < lines; n++)
			{
				int start = n * lineStep;
				for (int i = 0; i < length; i++)
					line[i] = pixels[start + i * step];

				for (int i = 0; i < length; i++)
				{
					long c0 = 0, c1 = 0, c2 = 0, c3 = 0;
					for (int j = Math.Max(0, i - radius), end = Math.Min(length - 1, i + radius); j <= end; j++)
					{
						uint p = line[j];
						int weight = radius + 1 - Math.Abs(j - i);
						c0 += (p & 0xff) * weight;
						c1 += ((p >> 8) & 0xff) * weight;
						c2 += ((p >> 16) & 0xff) * weight;
						c3 += (p >> 24) * weight;
					}
					pixels[start + i * step] = (uint)(c0 / totalWeight) | (uint)(c1 / totalWeight) << 8 | (uint)(c2 / totalWeight) << 16 | (uint)(c3 / totalWeight) << 24;
				}
			}
		}
	}
}
