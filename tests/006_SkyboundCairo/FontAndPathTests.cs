/*
 * Measures text with Cairo toy and FreeType font faces, and checks that DrawingPath parses SVG
 * path data and transforms copies. Fonts are scaled to 12 and measured through ScaledFont; paths
 * are read entry by entry through Point1 to Point3 and DataType.
 */
using System;
using System.Runtime.InteropServices;
using Skybound.Cairo;
using Skybound.TextRendering;
using Xunit;

namespace Skybound.Tests.Cairo
{
	public class FontAndPathTests
	{
		/// <summary>
		/// fontconfig parses a font name into the pattern pointer that FreeTypeFontFace.FromPattern
		/// takes, so the library must be installed.
		/// </summary>
		[DllImport("libfontconfig.so.1")]
		static extern IntPtr FcNameParse(string name);

		[Fact]
		public void ToyAndFreeTypeFacesMeasureLongerTextWider()
		{
			FontFace[] faces = {
				ToyFontFace.Create("DejaVu Sans", FontStyle.Normal, FontWeight.Normal),
				FreeTypeFontFace.FromPattern(FcNameParse("DejaVu Sans")),
			};
			Assert.Equal(FontType.Toy, faces[0].FontType);
			Assert.Equal(FontType.FreeType, faces[1].FontType);
			foreach (var face in faces)
			{
				using (var font = ScaledFont.Create(face, 12))
				{
					Assert.Equal(CairoStatus.Success, font.Status);
					TextExtents one = font.GetTextExtents("W"), four = font.GetTextExtents("WWWW");
					Assert.True(one.Width > 0 && one.Height > 0);
					// Four glyphs are wider than three single ones, and advances add up exactly,
					// to 6 decimal places.
					Assert.True(four.Width > 3 * one.Width);
					Assert.Equal(4 * one.XAdvance, four.XAdvance, 6);
					Assert.True(font.GetFontExtents().Ascent > 0);
				}
			}
		}

		[Fact]
		public void TextToGlyphsGivesOneGlyphPerCharacterAtItsAdvance()
		{
			using (var font = ScaledFont.Create(ToyFontFace.Create("DejaVu Sans", FontStyle.Normal, FontWeight.Normal), 12))
			{
				GlyphArray glyphs;
				// Starting at the origin, the second glyph's X equals one W advance.
				font.TextToGlyphs(0, 0, "WW", out glyphs);
				Assert.Equal(2, glyphs.Length);
				Assert.Equal(glyphs[0].Index, glyphs[1].Index);
				Assert.Equal(font.GetTextExtents("W").XAdvance, glyphs[1].X, 6);
			}
		}

		[Fact]
		public void CopiedPathIsTransformedByAMatrixAndTheOriginalIsNot()
		{
			var path = DrawingPath.FromSvgString("M0 0 L10 0 C10 5 5 10 0 10 Z");
			// Clone keeps the original untouched. Scaling is applied before translation, so (10,
			// 0) becomes (10·2+5, 0·3+5) = (25, 5) and the curve end (0, 10) becomes (5, 35).
			var copy = path.Clone().Transform(new Matrix().Translate(5, 5).Scale(2, 3));

			Assert.Equal(new PointD(10, 0), path[1].Point1);
			Assert.Equal(new PointD(5, 5), copy[0].Point1);
			Assert.Equal(new PointD(25, 5), copy[1].Point1);
			Assert.Equal(new PointD(25, 20), copy[2].Point1);
			Assert.Equal(new PointD(5, 35), copy[2].Point3);
			Assert.Equal(DrawingPathDataType.ClosePath, copy[3].DataType);

			// A quarter turn maps (10, 0) to (0, 10), to 9 decimal places.
			var turned = new Matrix().Rotate(Math.PI / 2).TransformPoint(new PointD(10, 0));
			Assert.Equal(0, turned.X, 9);
			Assert.Equal(10, turned.Y, 9);
		}

		[Fact]
		public void SvgPairsAfterAMoveAreLinesAndALowercaseCloseReturnsToTheStart()
		{
			// After M, the extra coordinate pairs become line-tos, and z closes the path. The
			// relative l starts from the subpath start (10, 0) and so reaches (15, 5), making five
			// entries.
			var path = DrawingPath.FromSvgString("M10 0 20 0 20 10z l5 5");

			Assert.Equal(5, path.Length);
			Assert.Equal(DrawingPathDataType.LineTo, path[1].DataType);
			Assert.Equal(new PointD(20, 10), path[2].Point1);
			Assert.Equal(DrawingPathDataType.ClosePath, path[3].DataType);
			Assert.Equal(new PointD(15, 5), path[4].Point1);
		}
	}
}
