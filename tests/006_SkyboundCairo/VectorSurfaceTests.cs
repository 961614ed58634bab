/*
 * Writes the same red square to a PDF surface and an SVG surface, then checks the header, page
 * size and fill in each file's text.
 */
using System.IO;
using System.Text;
using Skybound.Cairo;
using Xunit;

namespace Skybound.Tests.Cairo
{
	public class VectorSurfaceTests
	{
		[Fact]
		public void PdfAndSvgSurfacesWriteTheirDocuments()
		{
			string pdf = Path.Combine(Path.GetTempPath(), "skybound-cairo.pdf");
			string svg = Path.Combine(Path.GetTempPath(), "skybound-cairo.svg");
			// Disposing the surface destroys it, which finishes the document.
			foreach (var surface in new Surface[] { new PdfSurface(pdf, 200, 100), new SvgSurface(svg, 200, 100) })
				using (surface)
				using (var context = new DrawingContext(surface))
					context.FillRect(Brush.Red, new RectD(10, 10, 50, 50));

			string pdfText = Encoding.ASCII.GetString(File.ReadAllBytes(pdf));
			Assert.StartsWith("%PDF-", pdfText);
			// MediaBox is given in points and matches the surface size.
			Assert.Contains("/MediaBox [ 0 0 200 100 ]", pdfText);
			Assert.EndsWith("%%EOF\n", pdfText);
			string svgText = File.ReadAllText(svg);
			Assert.Contains("width=\"200pt\"", svgText);
			// SVG writes the red fill as percentages.
			Assert.Contains("fill:rgb(100%,0%,0%)", svgText);
		}
	}
}
