/*
 * Renders to Cairo image surfaces and checks the output by reading single premultiplied ARGB
 * pixels. The first test draws shapes and a gradient, saves them as a PNG and reads the file back.
 * The second checks that a clip set by ClipSave applies only until Restore.
 */
using System.IO;
using Skybound.Cairo;
using Xunit;

namespace Skybound.Tests.Cairo
{
	public class DrawingContextTests
	{
		[Fact]
		public void ShapesAndGradientSurviveAPngRoundTrip()
		{
			string path = Path.Combine(Path.GetTempPath(), "skybound-cairo-drawing.png");
			using (var surface = new ImageSurface(PixelFormat.Argb32, 120, 60))
			{
				using (var context = new DrawingContext(surface))
				{
					context.Paint(ColorD.White);
					// The square covers x and y from 10 to 30, so (20, 20) is red; the triangle
					// spans x 40–60 and y 10–30 and contains (50, 15).
					context.FillRect(Brush.Red, new RectD(10, 10, 20, 20));
					context.MoveTo(40, 10);
					context.AddLineTo(60, 10);
					context.AddLineTo(50, 30);
					context.ClosePath();
					context.Fill(Brush.Blue);
					context.LineWidth = 4;
					// A 4-unit line centred on x = 70 covers x 68–72.
					context.StrokeLine(Brush.Green, 70, 5, 70, 35);
					// Angle 0 runs the gradient left to right, from black to white, across x 0–60
					// in row band 40–50.
					context.FillRect(Brush.MakeGradient(Brush.Black, Brush.White).SetAngle(0), new RectD(0, 40, 60, 10));
					Assert.Equal(CairoStatus.Success, context.Status);
				}
				surface.SavePng(path);
			}

			using (var image = ImageSurface.LoadPng(path))
			{
				Assert.Equal(0xFFFFFFFFu, Pixels.At(image, 5, 5));
				Assert.Equal(0xFFFF0000u, Pixels.At(image, 20, 20));
				Assert.Equal(0xFF0000FFu, Pixels.At(image, 50, 15));
				Assert.Equal(0xFF00FF00u, Pixels.At(image, 70, 20));
				// The low byte is blue: it is near 0 at the black end and near full at the white
				// end.
				Assert.True((Pixels.At(image, 2, 45) & 0xFF) < 0x20);
				Assert.True((Pixels.At(image, 57, 45) & 0xFF) > 0xE0);
			}
		}

		[Fact]
		public void ClipSaveConfinesDrawingUntilRestore()
		{
			using (var surface = new ImageSurface(PixelFormat.Argb32, 20, 10))
			using (var context = new DrawingContext(surface))
			{
				// ClipSave pushes one saved state (depth 1) and limits drawing to the left 10
				// columns.
				context.ClipSave(new Region32(new Rect32(0, 0, 10, 10)));
				Assert.Equal(1, context.SaveDepth);
				context.Paint(ColorD.Black);
				context.Restore();
				Assert.Equal(0, context.SaveDepth);
				Assert.Equal(0xFF000000u, Pixels.At(surface, 5, 5));
				// The right half stays fully transparent because the paint was clipped.
				Assert.Equal(0u, Pixels.At(surface, 15, 5));
				context.Paint(ColorD.Black);
				Assert.Equal(0xFF000000u, Pixels.At(surface, 15, 5));
			}
		}
	}
}
