/*
 * Tests how the Cairo text runtime highlights, draws, underlines and shadows text, reading pixels
 * back from an image surface. It uses a made-up cell layout and a runtime that paints one block
 * per character. Every frame the layout gives comes from GetClusterFrames, which places characters
 * and wraps words. Rows, size and drawing rects are computed from those frames, so they agree with
 * each other.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Skybound.Cairo;
using Skybound.Tests.Cairo;
using Skybound.TextRendering;
using Skybound.XApp.Cairo;
using Xunit;

namespace Skybound.Tests.XAppCairo
{
	public class CairoTextRuntimeTests
	{
		// Stand-in for the host's text engine (CoreText on the Mac): each character is a 10x20 cell
		// with its baseline at 15, and a word moves to the next row when it would pass the width.
		internal class CellLayout : TextLayout
		{
			/// <summary>
			/// The whole text. ReplaceText removes count characters at startIndex and inserts the
			/// new text in their place.
			/// </summary>
			string Text = "";
			public override void ReplaceText(int startIndex, int count, string text) { Text = Text.Remove(startIndex, count).Insert(startIndex, text); }
			public override string GetText() { return Text; }
			public override int TextLength { get { return Text.Length; } }
			public override int GetClusterFrameIndex(int charIndex) { return charIndex; }
			public override RectD[] GetDrawingRects(int charIndex, int count) { return GetClusterFrames().Skip(charIndex).Take(count).Select(f => f.Bounds).ToArray(); }
			/// <summary>
			/// Width is the furthest right edge of any row, or 0 when there is no text; height is
			/// 20 per row.
			/// </summary>
			public override Size32 GetSize() { return new Size32((int)GetRowFrames().Select(r => r.Bounds.Right).DefaultIfEmpty().Max(), GetRowFrames().Count * 20); }

			public override IReadOnlyList<TextFrame> GetClusterFrames()
			{
				var frames = new List<TextFrame>();
				int x = 0, row = 0;
				for (int i = 0; i < Text.Length; x += 10, i++)
				{
					// word is the number of characters from i up to the next space, or to the end
					// of the text.
					int word = Text.IndexOf(' ', i) < 0 ? Text.Length - i : Text.IndexOf(' ', i) - i;
					// A row breaks only at the start of a word and never at the start of a row; x
					// > 0 also keeps Text[i - 1] from reading before index 0. Example: "ab cd" at
					// width 40 reaches "c" with x 30 and a word 2 long; 30 + 20 > 40, so "c" moves
					// to x 0 on row 1.
					if (WordWrap && x > 0 && Text[i - 1] == ' ' && x + word * 10 > LayoutSize.Width) { x = 0; row++; }
					frames.Add(new TextFrame(i, 1, row, new RectD(x, row * 20, 10, 20), false, false));
				}
				return frames;
			}

			public override IReadOnlyList<TextRowFrame> GetRowFrames()
			{
				// A row starts at its first cluster and covers the union of its cluster bounds,
				// with its baseline 15 below its top.
				return GetClusterFrames().GroupBy(f => f.RowIndex).Select(g => new TextRowFrame(g.First().CharIndex, g.Count(), g.Select(f => f.Bounds).UnionRectangle(), 15)).ToList();
			}
		}

		// Draws each character other than a space as a block inset 2 pixels into its cell.
		internal class CellRuntime : CairoTextRuntime
		{
			public override IFontFace CreateFontFace(FontAttributes attributes, IDictionary customAttributes) { return null; }
			public override TextLayout CreateTextLayout() { return new CellLayout(); }
			protected override void DrawText(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftCorner, TextLayout layout)
			{
				// Spaces get no block. Each other character fills the 6 by 16 area 2 pixels in
				// from its 10 by 20 cell.
				foreach (var f in layout.GetClusterFrames().Where(f => layout.GetText()[f.CharIndex] != ' '))
					context.FillRect(layout.DefaultTextEffects.Brush, new RectD(topLeftCorner.X + f.Bounds.X + 2, topLeftCorner.Y + f.Bounds.Y + 2, 6, 16));
			}
		}

		[Fact]
		public void WrappedTextIsHighlightedDrawnAndUnderlinedOnEachRow()
		{
			var runtime = new CellRuntime();
			using (var layout = runtime.CreateTextLayout())
			using (var surface = new ImageSurface(PixelFormat.Argb32, 60, 60))
			{
				layout.ReplaceText(0, 0, "ab cd");
				// The pixel checks show the first brush paints the blocks and the second fills
				// each character's whole cell behind them.
				layout.DefaultTextEffects = new TextEffects(Brush.Black, Brush.Blue) { UnderlineBrush = Brush.Red, UnderlineThickness = 1, UnderlineStyle = TextLineStyle.Solid };
				layout.WordWrap = true;
				layout.LayoutSize = new Size32(40, 100);
				// As traced in GetClusterFrames, "ab cd" breaks before "cd" in a 40-wide layout.
				Assert.Equal(2, layout.GetRowFrames().Count);

				using (var context = new DrawingContext(surface))
					runtime.DrawTextLayout((object)context, null, DrawTextFlags.None, new PointD(5, 5), layout);

				const uint Black = 0xFF000000, Blue = 0xFF0000FF, Red = 0xFFFF0000;
				// Row 0 ("ab ") at y 5..25, row 1 ("cd") at y 25..45; underlines one pixel below each baseline.
				Assert.Equal(Blue, Pixels.At(surface, 6, 6));
				Assert.Equal(Black, Pixels.At(surface, 10, 10));
				// Row 0's baseline is 15 below its top at y 5, so it is at y 20 and its underline
				// at y 21. Row 1's underline is likewise at y 41.
				Assert.Equal(Red, Pixels.At(surface, 10, 21));
				// The space's cell at x 25..35 is highlighted even though DrawText paints no block
				// for it.
				Assert.Equal(Blue, Pixels.At(surface, 30, 10));
				Assert.Equal(Black, Pixels.At(surface, 20, 30));
				Assert.Equal(Red, Pixels.At(surface, 20, 41));
				// x 45 lies right of row 0, whose cells end at 35, and x 30 lies right of row 1,
				// which ends at 25. Neither point is highlighted or underlined.
				Assert.Equal(0u, Pixels.At(surface, 45, 10));
				Assert.Equal(0u, Pixels.At(surface, 30, 41));
			}
		}

		[Fact]
		public void AnUnderlineStyleAloneUnderlinesInTheTextBrush()
		{
			var runtime = new CellRuntime();
			using (var layout = runtime.CreateTextLayout())
			using (var surface = new ImageSurface(PixelFormat.Argb32, 30, 30))
			{
				layout.ReplaceText(0, 0, "a");
				layout.DefaultTextEffects = new TextEffects(Brush.Black) { UnderlineStyle = TextLineStyle.Solid };

				using (var context = new DrawingContext(surface))
					runtime.DrawTextLayout((object)context, null, DrawTextFlags.None, new PointD(5, 5), layout);

				// The glyph block covers x 7..13; the underline spans the whole cell, one pixel below the baseline.
				Assert.Equal(0xFF000000u, Pixels.At(surface, 14, 21));
				// At y 10 the same x lies between the block and the cell edge, and nothing is
				// painted there because no highlight brush was given.
				Assert.Equal(0u, Pixels.At(surface, 14, 10));
			}
		}

		[Fact]
		public void ABlurredShadowIsMovedWholeByItsOffset()
		{
			var runtime = new CellRuntime();
			using (var layout = runtime.CreateTextLayout())
			using (var surface = new ImageSurface(PixelFormat.Argb32, 40, 30))
			{
				layout.ReplaceText(0, 0, "a");
				// The shadow is offset 6 across with a blur radius of 1. The checked x 17 lies
				// outside the glyph block but well inside the moved one, so it shows the shadow
				// colour at full strength.
				layout.DefaultTextEffects = new TextEffects(Brush.Black) { ShadowBrush = Brush.Red, ShadowOffset = new Point32(6, 0), ShadowBlurRadius = 1 };

				using (var context = new DrawingContext(surface))
					runtime.DrawTextLayout((object)context, null, DrawTextFlags.None, new PointD(5, 5), layout);

				// The glyph block covers x 7..13, so its shadow covers x 13..19.
				Assert.Equal(0xFFFF0000u, Pixels.At(surface, 17, 15));
			}
		}
	}
}
