using System;

namespace Skybound.Cairo
{
	/// <summary>
	/// Erases (makes transparent) the pixels whose color, without its alpha, matches a test.
	/// </summary>
	public sealed class EraseRgbEffect : BitmapEffect
	{
		EraseRgbEffect(Func<int, bool> erase)
		{
			this.Erase = erase;
		}

		/// <summary>
		/// Gets an effect that erases the pixels whose color is <paramref name="rgb"/>
		/// (0xRRGGBB), whatever their alpha.
		/// </summary>
		public static EraseRgbEffect EraseIfEqual(int rgb)
		{
			return new EraseRgbEffect(pixelRgb => pixelRgb == rgb);
		}

		Func<int, bool> Erase { get; set; }

		protected unsafe override void PreclippedApply(BitmapSlice source, BitmapSlice dest)
		{
			for (int y = 0; y < dest.Height; y++)
			{
				uint* from = (uint*)((byte*)source.Scan0 + y * source.Stride);
				uint* to = (uint*)((byte*)dest.Scan0 + y * dest.Stride);
				for (int x = 0; x < dest.Width; x++)
				{
					uint p = from[x];
					uint alpha = p >> 24;
					// Pixels are premultiplied, so the color is divided by the alpha first.
					int rgb = alpha == 0 ? 0 : (int)(
						(((p >> 16) & 0xff) * 255 / alpha) << 16 |
						(((p >> 8) & 0xff) * 255 / alpha) << 8 |
						((p & 0xff) * 255 / alpha));
					to[x] = Erase(rgb) ? 0 : p;
				}
			}
		}
	}
}
