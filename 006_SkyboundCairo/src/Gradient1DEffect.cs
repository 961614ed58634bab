/*
 * Renders a one-dimensional gradient into a 32-bit destination bitmap along one of four
 * directions. PreclippedApply samples alpha and three colour channels into per-pixel arrays and
 * builds each colour with the model's converter. It then writes one premultiplied line of pixels
 * and never reads the source slice.
 */
using System;

namespace Skybound.Cairo
{
	/// <summary>Draws an <see cref="IGradient1D"/> to a shape.</summary>
	public sealed class Gradient1DEffect : BitmapEffect
	{
		/// <summary>Initializes a new instance of the <see cref="Gradient1DEffect"/> class.</summary>
		/// <param name="gradient">The one-dimensional gradient to use.</param>
		/// <param name="direction">The direction of the gradient...</param>
		/// <param name="falloff">The function for interpolating between gradient stops.</param>
		/// <exception cref="ArgumentNullException"><paramref name="gradient"/> or <paramref name="falloff"/> is <c>null</c>.</exception>
		public Gradient1DEffect(IGradient1D gradient, Direction direction, Func<double, double> falloff)
		{
			// Direction is not checked here; an unknown value throws InvalidOperationException
			// only when the effect is applied.
			Require.NotNull(gradient, "gradient");
			Require.NotNull(falloff, "falloff");

			this.Gradient = gradient;
			this.Direction = direction;
			this.Falloff = falloff;
		}

		/// <summary>Gets the one-dimensional gradient to use.</summary>
		public IGradient1D Gradient { get; private set; }

		/// <summary>Gets the path direction of the gradient.</summary>
		public Direction Direction { get; private set; }

		/// <summary>Gets the function for interpolating between gradient stops.</summary>
		public Func<double, double> Falloff { get; private set; }

		protected unsafe override void PreclippedApply(BitmapSlice source, BitmapSlice dest)
		{
			// The gradient is sampled along its own axis: the width for Left and Right, the height
			// for Up and Down. For example, a 200×50 slice with Direction.Up gives a length of 50.
			int length = (Direction == Direction.Left || Direction == Direction.Right)
				? dest.Width : dest.Height;

			// Alpha and the three channel arrays all use the same falloff and length, so index i
			// in every array refers to the same pixel.
			var alpha = Gradient1D.InterpolateColorValues(Gradient.GetAlphaStops(), 256, Falloff, length);
			Func<double, double, double, double, ColorD> converter;
			double[] c1, c2, c3;
			// The colour model chooses both which channel stops are read and the converter that
			// combines three values plus alpha into a ColorD. An unknown model throws.
			switch (Gradient.ColorModel)
			{
				case ColorModel.Hsl:
					converter = ColorD.Hsl;
					c1 = Gradient1D.InterpolateColorValues(Gradient.GetChannelStops(ColorChannel.HslHue), 152, Falloff, length);
					c2 = Gradient1D.InterpolateColorValues(Gradient.GetChannelStops(ColorChannel.HslSaturation), 128, Falloff, length);
					c3 = Gradient1D.InterpolateColorValues(Gradient.GetChannelStops(ColorChannel.HslLightness), 256, Falloff, length);
					break;
				case ColorModel.Hsb:
					converter = ColorD.Hsb;
					c1 = Gradient1D.InterpolateColorValues(Gradient.GetChannelStops(ColorChannel.HsbHue), 152, Falloff, length);
					c2 = Gradient1D.InterpolateColorValues(Gradient.GetChannelStops(ColorChannel.HsbSaturation), 256, Falloff, length);
					c3 = Gradient1D.InterpolateColorValues(Gradient.GetChannelStops(ColorChannel.HsbBrightness), 256, Falloff, length);
					break;
				case ColorModel.Rgb:
					converter = ColorD.Rgb;
					c1 = Gradient1D.InterpolateColorValues(Gradient.GetChannelStops(ColorChannel.Red), 0, Falloff, length);
					c2 = Gradient1D.InterpolateColorValues(Gradient.GetChannelStops(ColorChannel.Green), 0, Falloff, length);
					c3 = Gradient1D.InterpolateColorValues(Gradient.GetChannelStops(ColorChannel.Blue), 0, Falloff, length);
					break;
				default: throw new InvalidOperationException();
			}

			// Writing starts at the top-left pixel. For Left and Up the pointer first moves to the
			// far end so the first sample lands there. For example, Left with a width of 10 moves
			// 36 bytes to pixel 9, then steps back 4 bytes per sample.
			byte* target = (byte*)dest.Scan0;
			int add = 0;
			switch (Direction)
			{
				case Direction.Right:
					length = Math.Min(length, dest.Width);
					add = 4;
					break;
				case Direction.Left:
					length = Math.Min(length, dest.Width);
					add = -4;
					target += (length - 1) * 4;
					break;
				case Direction.Down:
					length = Math.Min(length, dest.Height);
					add = dest.Stride;
					break;
				case Direction.Up:
					length = Math.Min(length, dest.Height);
					add = -dest.Stride;
					target += (length - 1) * dest.Stride;
					break;
				default: throw new InvalidOperationException();
			}
			// Each sample is stored as one 32-bit premultiplied value, so the destination needs 4
			// bytes per pixel. Only the top row or the left column is filled.
			for (int i = 0; i < length; i++)
			{
				var bgra = converter(c1[i], c2[i], c3[i], alpha[i]);
				*(int*)target = bgra.ToPArgb32();
				target += add;
			}
		}
	}
}
