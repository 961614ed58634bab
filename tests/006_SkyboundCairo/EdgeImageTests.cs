/*
 * Checks EdgeImage nine-slice drawing, shadows built with CreateShadow, and Gradient1DEffect
 * fills. Pixels are read as premultiplied 0xAARRGGBB values.
 */
using System.Collections.Generic;
using System.Linq;
using Skybound.Cairo;
using Xunit;

namespace Skybound.Tests.Cairo
{
	public class EdgeImageTests
	{
		/// <summary>
		/// Opaque colours in premultiplied ARGB form.
		/// </summary>
		const uint Red = 0xFFFF0000, Green = 0xFF00FF00, Blue = 0xFF0000FF;

		[Theory]
		[InlineData(PixelFormat.Argb32)]
		[InlineData(PixelFormat.Rgb24)]
		public void EdgeImageStretchesItsMiddleAndKeepsItsCorners(PixelFormat format)
		{
			// A 3x3 image: red corners, green edges, a blue center.
			var source = new ImageSurface(format, 3, 3);
			using (var context = new DrawingContext(source))
			{
				// On this channel scale full intensity is 256, which gives the Green value
				// asserted below.
				context.Paint(ColorD.Rgb(0, 256, 0));
				foreach (var corner in new[] { new RectD(0, 0, 1, 1), new RectD(2, 0, 1, 1), new RectD(0, 2, 1, 1), new RectD(2, 2, 1, 1) })
					context.FillRect(Brush.Red, corner);
				context.FillRect(Brush.Blue, new RectD(1, 1, 1, 1));
			}

			// A one-pixel border on every side: the corners stay 1×1, the edges stretch along one
			// axis and the centre stretches along both.
			var edgeImage = new EdgeImage(source, 1, 1, 1, 1);
			using (var target = new ImageSurface(PixelFormat.Argb32, 12, 10))
			{
				using (var context = new DrawingContext(target))
					edgeImage.Draw(context, new RectD(1, 1, 10, 8));

				Assert.Equal(0u, Pixels.At(target, 0, 0));
				Assert.Equal(Red, Pixels.At(target, 1, 1));
				Assert.Equal(Red, Pixels.At(target, 10, 1));
				Assert.Equal(Red, Pixels.At(target, 1, 8));
				Assert.Equal(Red, Pixels.At(target, 10, 8));
				Assert.Equal(Green, Pixels.At(target, 6, 1));
				Assert.Equal(Green, Pixels.At(target, 1, 5));
				Assert.Equal(Green, Pixels.At(target, 10, 5));
				Assert.Equal(Green, Pixels.At(target, 6, 8));
				// The stretched centre fills x 2–9 and y 2–7.
				Assert.Equal(Blue, Pixels.At(target, 2, 2));
				Assert.Equal(Blue, Pixels.At(target, 9, 7));
				Assert.Equal(0u, Pixels.At(target, 11, 9));
			}
		}

		[Theory]
		[InlineData(8)]
		[InlineData(1)]
		public void ShadowFadesFromItsCenterToItsEdge(int depth)
		{
			// Alpha should rise from the corner, through the edge band, to full in the middle.
			// With depth 1, depth / 2 is 0, so the edge sample is (20, 0).
			var shadow = EdgeImage.CreateShadow(depth, ColorD.Black);
			using (var image = shadow.GetImage(new Size32(40, 30)))
			{
				uint center = Pixels.At(image, 20, 15) >> 24, edge = Pixels.At(image, 20, depth / 2) >> 24, corner = Pixels.At(image, 0, 0) >> 24;
				Assert.Equal(0xFFu, center);
				Assert.True(corner < edge && edge < center, $"{corner} {edge} {center}");
			}
		}

		/// <summary>
		/// Full alpha throughout, with red ramping from 0 at offset 0 to full at offset 1; the
		/// other channels have no stops.
		/// </summary>
		class RedRamp : IGradient1D
		{
			public ColorModel ColorModel { get { return ColorModel.Rgb; } }
			public IEnumerable<GradientStop1D> GetAlphaStops() { return new[] { new GradientStop1D { Offset = 0, Value = 256 } }; }
			public IEnumerable<GradientStop1D> GetChannelStops(ColorChannel channel)
			{
				return channel == ColorChannel.Red ? new[] { new GradientStop1D { Offset = 0, Value = 0 }, new GradientStop1D { Offset = 1, Value = 256 } } : Enumerable.Empty<GradientStop1D>();
			}
		}

		[Fact]
		public void GradientEffectStretchesAcrossTheSliceInItsDirection()
		{
			using (var surface = new ImageSurface(PixelFormat.Argb32, 50, 3))
			{
				// Width 41 covers x 5–45 on row 0, left to right; the Left direction reverses the
				// ramp on row 2, and t => t keeps it linear.
				new Gradient1DEffect(new RedRamp(), Direction.Right, t => t).Apply(surface, new Rect32(5, 0, 41, 1));
				new Gradient1DEffect(new RedRamp(), Direction.Left, t => t).Apply(surface, new Rect32(5, 2, 41, 1));

				// Opaque pixels from red 0 to full red (ColorD's premultiplying rounds 255 down to 254).
				Assert.Equal(0u, Pixels.At(surface, 4, 0));
				Assert.Equal(0xFF000000u, Pixels.At(surface, 5, 0));
				// x 25 lies halfway along 5–45, so red sits at about half.
				Assert.InRange(Pixels.At(surface, 25, 0), 0xFF7F0000u, 0xFF800000u);
				Assert.InRange(Pixels.At(surface, 45, 0), 0xFFFE0000u, 0xFFFF0000u);
				// Pixels outside the rectangle, and row 1 between the two fills, stay untouched.
				Assert.Equal(0u, Pixels.At(surface, 46, 0));
				Assert.Equal(0u, Pixels.At(surface, 25, 1));
				Assert.InRange(Pixels.At(surface, 5, 2), 0xFFFE0000u, 0xFFFF0000u);
				Assert.Equal(0xFF000000u, Pixels.At(surface, 45, 2));
			}
		}
	}
}
