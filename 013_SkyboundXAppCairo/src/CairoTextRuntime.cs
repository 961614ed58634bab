using System;
using System.Collections.Generic;
using System.Linq;

using Skybound.Cairo;
using Skybound.TextRendering;

namespace Skybound.XApp.Cairo
{
	/// <summary>
	/// A class that renders text using the Cairo Graphics Library.
	/// </summary>
	public abstract class CairoTextRuntime : TextRuntime
	{
		/// <summary>Draws the glyphs of a <see cref="TextLayout"/> in a context.</summary>
		/// <param name="context">A Skybound.Cairo.DrawingContext with which to draw the text.</param>
		/// <param name="clipRegion">The clipping region in layout space.</param>
		/// <param name="flags">Rendering hints that instruct the method how to draw the text.</param>
		/// <param name="topLeftCorner">The location of the upper-left corner of the layout in local space.</param>
		/// <param name="layout">The text composition to draw.</param>
		protected abstract void DrawText(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftCorner, TextLayout layout);

		/// <summary>
		/// Draws a <see cref="TextLayout"/> in a context.
		/// </summary>
		/// <param name="drawingContext">A Skybound.Cairo.DrawingContext with which to draw the text. May also be a CairoDrawEventArgs.</param>
		/// <param name="clipRegion">The clipping region in layout space.</param>
		/// <param name="flags">Rendering hints that instruct the method how to draw the text.</param>
		/// <param name="topLeftOrigin">The location of the upper-left corner of the layout in local space.</param>
		/// <param name="layout">The text composition to draw.</param>
		public sealed override void DrawTextLayout(object drawingContext, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout)
		{
			// Empty text returns early, before the context argument is cast or read.
			if (layout.TextLength == 0)
				return;

			// The argument is either a DrawingContext or a CairoDrawEventArgs. For any other type
			// the as-cast yields null, and reading Context then throws.
			DrawTextLayout(drawingContext is DrawingContext ? (DrawingContext)drawingContext : (drawingContext as CairoDrawEventArgs).Context, clipRegion, flags, topLeftOrigin, layout);
		}


		/// <summary>Determines whether attribute applied to the specified text layout is defined everywhere and is transparent.</summary>
		/// <param name="layout">The layout.</param>
		/// <param name="brushAttributeKey">The attribute key.</param>
		/// <returns><c>true</c> if the attribute is defined everywhere and is transparent; otherwise, <c>false</c>.</returns>
		private static bool IsTransparentRun(TextLayout layout, AttributeKey<Brush?> brushAttributeKey)
		{
			return IsDefaultRun<Brush?>(layout, brushAttributeKey, b => b.GetValueOrDefault().IsTransparent);
		}

		/// <summary>Determines whether the specified attribute map run is empty or all parts are its default value.</summary>
		/// <typeparam name="T">The type of the value in the attribute.</typeparam>
		/// <param name="layout">The layout.</param>
		/// <param name="brushAttributeKey">The attribute key.</param>
		/// <param name="isDefault">A function that determines whether the specified value is defined as the default.</param>
		/// <returns><c>true</c> if the attribute has no value that is non-default; otherwise, <c>false</c>.</returns>
		private static bool IsDefaultRun<T>(TextLayout layout, AttributeKey<T> brushAttributeKey, Func<T, bool> isDefault)
		{
			AttributeRun<T> brushes = layout.AttributeMap.GetRun(brushAttributeKey);

			// When no spans are set, the layout default decides the result for the whole text.
			if (brushes.IsEmpty)
				return isDefault(AttributeKeys.GetValueForKey(layout.DefaultTextEffects, brushAttributeKey));

			return brushes.Spans.All(s => isDefault(s.Value));
		}

		/// <summary>
		/// Draws a <see cref="TextLayout"/> in a context.
		/// </summary>
		/// <param name="context">A Skybound.Cairo.DrawingContext with which to draw the text.</param>
		/// <param name="clipRegion">The clipping region in layout space.</param>
		/// <param name="flags">Rendering hints that instruct the method how to draw the text.</param>
		/// <param name="topLeftOrigin">The location of the upper-left corner of the layout in local space.</param>
		/// <param name="layout">The text composition to draw.</param>
		protected virtual void DrawTextLayout(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout)
		{
			// draw only opaque layers
			if (!IsTransparentRun(layout, AttributeKeys.TextHighlight))
				DrawHighlights(context, clipRegion, flags, topLeftOrigin, layout);

			// The order matters: highlights and shadows go under the glyphs, and underlines and
			// strikethroughs go over them.
			if (!IsTransparentRun(layout, AttributeKeys.TextShadowBrush))
				DrawShadows(context, clipRegion, flags, topLeftOrigin, layout);

			DrawText(context, clipRegion, flags, topLeftOrigin, layout);

			// Underlines are drawn if any of brush, style or thickness is set, because a missing
			// brush or thickness is derived later from the text brush or the font size.
			if (!IsTransparentRun(layout, AttributeKeys.TextUnderlineBrush) ||
				!IsDefaultRun(layout, AttributeKeys.TextUnderlineStyle, i => i == null) ||
				!IsDefaultRun(layout, AttributeKeys.TextUnderlineThickness, i => i.GetValueOrDefault() == 0))
				DrawUnderlines(context, clipRegion, flags, topLeftOrigin, layout);

			if (!IsDefaultRun(layout, AttributeKeys.TextStrikethrough, b => !b.GetValueOrDefault()))
				DrawStrikethroughs(context, clipRegion, flags, topLeftOrigin, layout);

		}


		/// <summary>Draws highlighted text layout contents.</summary>
		/// <param name="context">A Skybound.Cairo.DrawingContext with which to draw the text.</param>
		/// <param name="clipRegion">The clipping region in layout space.</param>
		/// <param name="flags">Rendering hints that instruct the method how to draw the text.</param>
		/// <param name="topLeftOrigin">The location of the upper-left corner of the layout in local space.</param>
		/// <param name="layout">The layout to draw.</param>
		protected virtual void DrawHighlights(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout)
		{
			// Expand default values into the run.
			AttributeRun<Brush?> highlight = layout.AttributeMap.GetRun(AttributeKeys.TextHighlight).ApplyFallback(layout.TextLength, layout.DefaultTextEffects.Highlight);
			// Every run is expanded to the full text length, so the flattened spans cover the text
			// from 0 with no gaps and offset stays aligned with character positions.
			AttributeRun<RectRadiusD?> radius = layout.AttributeMap.GetRun(AttributeKeys.TextHighlightRadius).ApplyFallback(layout.TextLength, layout.DefaultTextEffects.HighlightRadius);
			AttributeRun<Padding32?> inflate = layout.AttributeMap.GetRun(AttributeKeys.TextHighlightInflate).ApplyFallback(layout.TextLength, layout.DefaultTextEffects.HighlightInflate);

			// Isolate just highlight values in a new attribute map.
			AttributeMap highlightMap = AttributeMap.Empty.SetRun(AttributeKeys.TextHighlight, highlight).SetRun(AttributeKeys.TextHighlightRadius, radius).SetRun(AttributeKeys.TextHighlightInflate, inflate);

			int offset = 0;

			foreach (AttributeSpan<TextEffects> span in highlightMap.GetFlattenedTextEffects(TextEffects.Empty))
			{
				Brush brush = span.Value.Highlight;

				if (!brush.IsTransparent)
				{
					// Adjacent cluster frames are merged before filling, so one rounded rectangle
					// is drawn per merged run rather than one per glyph.
					foreach (TextFrame frame in layout.GetClusterFrames(offset, span.Length).MergeRuns())
						context.FillRoundRect(brush, frame.Bounds.OffsetCopy(topLeftOrigin).InflateCopy(span.Value.HighlightInflate), span.Value.HighlightRadius);
				}

				offset += span.Length;
			}
		}

		/// <summary>
		/// Draws drop shadows for <see cref="TextLayout"/> text.
		/// </summary>
		/// <param name="context">A Skybound.Cairo.DrawingContext with which to draw the text.</param>
		/// <param name="clipRegion">The clipping region in layout space.</param>
		/// <param name="flags">Rendering hints that instruct the method how to draw the text.</param>
		/// <param name="topLeftOrigin">The location of the upper-left corner of the layout in local space.</param>
		/// <param name="layout">The text composition to draw.</param>
		protected virtual void DrawShadows(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout)
		{
			using (TextLayout shadowLayout = CreateTextLayout())
			{
				shadowLayout.ReplaceText(0, 0, layout.GetText());
				shadowLayout.WordWrap = layout.WordWrap;
				shadowLayout.ParagraphAlignment = layout.ParagraphAlignment;
				shadowLayout.DefaultFontAttributes = layout.DefaultFontAttributes;
				shadowLayout.LayoutSize = layout.LayoutSize;

				// The defaults are copied with the shadow brush as the text brush, and the shadow
				// and underline-brush defaults are reset. This keeps the recursive draw from
				// nesting shadows.
				TextEffects d = layout.DefaultTextEffects;
				d.Brush = d.ShadowBrush;
				d.ResetShadowBrush();
				d.ResetShadowBlurRadius();
				d.ResetShadowOffset();
				d.ResetUnderlineBrush();
				shadowLayout.DefaultTextEffects = d;

				// Expand default values into the run.
				AttributeRun<Brush?> shadowBrush = layout.AttributeMap.GetRun(AttributeKeys.TextShadowBrush).ApplyFallback(layout.TextLength, AttributeKeys.GetValueForKey(layout.DefaultTextEffects, AttributeKeys.TextShadowBrush));
				AttributeRun<int?> shadowBlur = layout.AttributeMap.GetRun(AttributeKeys.TextShadowBlurRadius).ApplyFallback(layout.TextLength, AttributeKeys.GetValueForKey(layout.DefaultTextEffects, AttributeKeys.TextShadowBlurRadius));
				AttributeRun<Point32?> shadowOffset = layout.AttributeMap.GetRun(AttributeKeys.TextShadowOffset).ApplyFallback(layout.TextLength, AttributeKeys.GetValueForKey(layout.DefaultTextEffects, AttributeKeys.TextShadowOffset));

				AttributeMap shadowSpanMap = AttributeMap.Empty.SetRun(AttributeKeys.TextShadowBrush, shadowBrush).SetRun(AttributeKeys.TextShadowBlurRadius, shadowBlur).SetRun(AttributeKeys.TextShadowOffset, shadowOffset);
				AttributeSpan<TextEffects>[] shadowSpans = shadowSpanMap.GetFlattenedTextEffects(TextEffects.Empty).ToArray();

				// Remove all shadow attributes and underline brushes from the run.
				AttributeMap remainder = layout.AttributeMap.SetRun(AttributeKeys.TextBrush, shadowBrush)
					.SetRun(AttributeKeys.TextShadowBrush, AttributeRun<Brush?>.Empty)
					.SetRun(AttributeKeys.TextShadowBlurRadius, AttributeRun<int?>.Empty)
					.SetRun(AttributeKeys.TextShadowOffset, AttributeRun<Point32?>.Empty)
					.SetRun(AttributeKeys.TextUnderlineBrush, AttributeRun<Brush?>.Empty);

				// Each distinct shadow setting is drawn in its own pass. Spans with no shadow
				// flatten to TextEffects.Empty and are skipped.
				foreach (TextEffects shadowEffects in shadowSpans.Select(span => span.Value).Where(te => te != TextEffects.Empty).Distinct())
				{
					Brush brush = shadowEffects.ShadowBrush;
					int blurRadius = shadowEffects.ShadowBlurRadius;
					Point32 offset = shadowEffects.ShadowOffset;


					AttributeMap map = remainder;

					List<RectD> rects = new List<RectD>();

					int index = 0;
					foreach (AttributeSpan<TextEffects> shadowSpan in shadowSpans)
					{
						// Spans with a different shadow have their text brush, highlight,
						// strikethrough and underline brush cleared. This pass then paints only
						// the characters that share this shadow, while the layout stays the same
						// for every pass.
						if (shadowSpan.Value != shadowEffects)
						{
							// The lambdas read index, which is still the current span's start when
							// they run, assuming SetRun calls them right away.
							map = map.SetRun(AttributeKeys.TextBrush, run => run.Replace(index, shadowSpan.Length, default(Brush?)))
								.SetRun(AttributeKeys.TextHighlight, run => run.Replace(index, shadowSpan.Length, default(Brush?)))
								.SetRun(AttributeKeys.TextStrikethrough, run => run.Replace(index, shadowSpan.Length, default(bool?)))
								.SetRun(AttributeKeys.TextUnderlineBrush, run => run.Replace(index, shadowSpan.Length, default(Brush?)));
						}
						else
						{
							rects.AddRange(layout.GetDrawingRects(index, shadowSpan.Length));
						}
						index += shadowSpan.Length;
					}

					// When no span uses this shadow setting, the pass is skipped.
					if (rects.Count > 0)
					{
						shadowLayout.AttributeMap = map;

						// Sharp shadows are drawn straight onto the target, shifted by the offset.
						// Only blurred shadows need the off-screen surfaces.
						if (blurRadius == 0)
							DrawTextLayout(context, clipRegion, DrawTextFlags.NoClip | DrawTextFlags.NoSnap, topLeftOrigin + offset, shadowLayout);
						else
						{
							RectD bounds = rects.UnionRectangle();

							Size32 offsetBounds = bounds.Size.ToSize32();
							Size32 inflatedOffsetBounds = offsetBounds + new Size32(blurRadius * 2, blurRadius * 2);


							using (Surface offScreenBuffer = Surface.CreatePlatformSpecific(offsetBounds.Width, offsetBounds.Height, SurfaceContent.ColorAlpha))
							using (ImageSurface shadowSurface = new ImageSurface(PixelFormat.Argb32, inflatedOffsetBounds.Width, inflatedOffsetBounds.Height))
							{
								using (DrawingContext shadowContext = new DrawingContext(offScreenBuffer))
								{
									// The layout is drawn so that the union of the shadow rects
									// lands at the buffer's origin. The shadow offset is applied
									// when the mask is placed, and NoClip
									// is passed because this surface has no clip region of its
									// own.
									DrawTextLayout(shadowContext, null, DrawTextFlags.NoClip | DrawTextFlags.NoSnap, new PointD(-bounds.X, -bounds.Y), shadowLayout);
								}

								using (DrawingContext shadowContext = new DrawingContext(shadowSurface))
								{
									// The sharp glyphs are copied inset by blurRadius on every
									// side, so the blur has room to spread without being cut off
									// at the surface edge. For example, a 100x20 buffer with
									// radius 3 lands at (3,3) inside a 106x26 surface.
									shadowContext.PaintSurface(offScreenBuffer, new RectD(blurRadius, blurRadius, offsetBounds.Width, offsetBounds.Height));
								}

								new StackBlurEffect(blurRadius).Apply(shadowSurface, new Rect32(0, 0, shadowSurface.Width, shadowSurface.Height));

								// The mask is placed so that its inset content lines up with
								// bounds in local space, moved by the shadow offset. The inflate
								// by blurRadius undoes the inset used when the sharp text was
								// copied in.
								RectD shadowBounds = bounds.OffsetCopy(topLeftOrigin + offset).InflateCopy(blurRadius);
								// The blurred surface is used only as an alpha mask, and the
								// actual colour comes from the shadow brush. Clipping is applied
								// between save and restore, so the caller's clip state is left
								// unchanged afterwards.
								context.SetSource(brush, shadowBounds);
								context.ClipSave(clipRegion);
								context.MaskPaint(shadowSurface, shadowBounds.X, shadowBounds.Y);
								context.Restore();
							}
						}
					}
				}

			}
		}


		/// <summary>
		/// Draws underlines for <see cref="TextLayout"/> text.
		/// </summary>
		/// <param name="context">A Skybound.Cairo.DrawingContext with which to draw the text.</param>
		/// <param name="clipRegion">The clipping region in layout space.</param>
		/// <param name="flags">Rendering hints that instruct the method how to draw the text.</param>
		/// <param name="topLeftOrigin">The location of the upper-left corner of the layout in local space.</param>
		/// <param name="layout">The text composition to draw.</param>
		protected virtual void DrawUnderlines(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout)
		{
			// Expand default values into the run.
			AttributeRun<Brush?> underlineBrush = layout.AttributeMap.GetRun(AttributeKeys.TextUnderlineBrush).ApplyFallback(layout.TextLength, layout.DefaultTextEffects.ShouldSerializeUnderlineBrush() ? layout.DefaultTextEffects.UnderlineBrush : (Brush?)null);
			AttributeRun<TextLineStyle?> underlineStyle = layout.AttributeMap.GetRun(AttributeKeys.TextUnderlineStyle).ApplyFallback(layout.TextLength, layout.DefaultTextEffects.ShouldSerializeUnderlineStyle() ? layout.DefaultTextEffects.UnderlineStyle : (TextLineStyle?)null);
			AttributeRun<int?> underlineThickness = layout.AttributeMap.GetRun(AttributeKeys.TextUnderlineThickness).ApplyFallback(layout.TextLength, layout.DefaultTextEffects.ShouldSerializeUnderlineThickness() ? layout.DefaultTextEffects.UnderlineThickness : (int?)null);

			// Isolate just underline values in a new attribute map.
			AttributeMap underlineMap = AttributeMap.Empty.SetRun(AttributeKeys.TextUnderlineBrush, underlineBrush).SetRun(AttributeKeys.TextUnderlineStyle, underlineStyle).SetRun(AttributeKeys.TextUnderlineThickness, underlineThickness);

			int offset = 0;

			foreach (AttributeSpan<TextEffects> span in underlineMap.GetFlattenedTextEffects(TextEffects.Empty))
			{
				// Spans with no underline brush, style or thickness are left as they are. The
				// second pass skips them because their thickness is 0.
				if (!span.Value.ShouldSerializeUnderlineBrush() && !span.Value.ShouldSerializeUnderlineThickness() && !span.Value.ShouldSerializeUnderlineStyle())
				{
					offset += span.Length;
					continue;
				}

				// When no underline colour is set, each sub-span falls back to its own text brush.
				// The brush run is cut down to [offset, offset + span.Length) by removing the tail
				// first and then the head, so the tail's start index is still correct when it is
				// removed.
				if (!span.Value.ShouldSerializeUnderlineBrush())
				{
					AttributeRun<Brush?> brushes = layout.AttributeMap.GetRun(AttributeKeys.TextBrush);

					brushes = brushes.ApplyFallback(layout.TextLength, layout.DefaultTextEffects.Brush); // Expand to all.
					brushes = brushes.Remove(offset + span.Length, layout.TextLength - (offset + span.Length)); // Remove up to the start of the next.
					brushes = brushes.Remove(0, offset); // Remove up to the current.

					int i = offset;
					foreach (AttributeSpan<Brush?> brush in brushes.Spans)
					{
						underlineMap = underlineMap.ApplyTextEffects(i, brush.Length, new TextEffects { UnderlineBrush = brush.Value.Value });
						i += brush.Length;
					}
				}

				// When no thickness is set, it is derived from the font size of each sub-span.
				if (!span.Value.ShouldSerializeUnderlineThickness())
				{
					AttributeRun<float?> fontSizes = layout.AttributeMap.GetRun(AttributeKeys.FontSize);

					fontSizes = fontSizes.ApplyFallback(layout.TextLength, layout.DefaultFontAttributes.Size); // Expand to all.
					fontSizes = fontSizes.Remove(offset + span.Length, layout.TextLength - (offset + span.Length)); // Remove up to the start of the next.
					fontSizes = fontSizes.Remove(0, offset); // Remove up to the current.

					int i = offset;
					foreach (AttributeSpan<float?> size in fontSizes.Spans)
					{
						underlineMap = underlineMap.ApplyTextEffects(i, size.Length, new TextEffects { UnderlineThickness = GetDefaultLineThickness(size.Value.GetValueOrDefault()) });
						i += size.Length;
					}
				}

				offset += span.Length;
			}

			// Offset is now the beginning of the span whose text effects we need to retrieve for the styles.
			offset = 0;

			// The map is flattened again so the brush and thickness values filled in above are
			// picked up.
			foreach (AttributeSpan<TextEffects> span in underlineMap.GetFlattenedTextEffects(TextEffects.Empty))
			{
				Brush brush = span.Value.UnderlineBrush;
				int thickness = span.Value.UnderlineThickness;

				if (!brush.IsTransparent && thickness > 0)
				{
					foreach (TextFrame clusterFrame in layout.GetClusterFrames(offset, span.Length).MergeRuns())
					{
						RectD clusterBounds = clusterFrame.Bounds.OffsetCopy(topLeftOrigin);

						TextRowFrame rowFrame = layout.GetRowFrames().ElementAtOrDefault(clusterFrame.RowIndex);

						// The row baseline is added to the cluster top. Solid, double and dashed
						// lines all start one thickness below the baseline.
						int top = (int)(clusterBounds.Y + rowFrame.Baseline);

						switch (span.Value.UnderlineStyle)
						{
							case TextLineStyle.Solid:
								context.FillRect(brush, new RectD(clusterBounds.X, top + thickness, clusterBounds.Width, thickness));
								break;

							case TextLineStyle.Double:
								context.AddRect(clusterBounds.X, top + thickness, clusterBounds.Width, thickness);
								// The second line sits two thicknesses below the first, which
								// leaves a gap of one thickness between them.
								context.AddRect(clusterBounds.X, top + thickness + (span.Value.UnderlineThickness * 2), clusterBounds.Width, thickness);
								context.Fill(brush);
								break;

							case TextLineStyle.Dotted:
							case TextLineStyle.Dashed:
								// Dashes are 4:2 times the thickness for Dashed and 1:1 for
								// Dotted.
								int dashLength = span.Value.UnderlineStyle == TextLineStyle.Dashed ? 4 : 1;
								int gapLength = span.Value.UnderlineStyle == TextLineStyle.Dashed ? 2 : 1;
								// A stroke is centred on its path, so half a thickness is added to
								// fill the same band as the Single style.
								double origin = top + thickness + thickness / 2d;

								context.DashStyle = new DashStyle(new double[] { thickness * dashLength, thickness * gapLength }, 0d);
								context.LineWidth = thickness;
								context.StrokeLine(brush, clusterBounds.X, origin, clusterBounds.Right, origin);
								// The dash style and line width are reset so that later strokes on
								// this context are not drawn dashed.
								context.DashStyle = default(DashStyle);
								context.LineWidth = 1; // Default.
								break;
						}

					}
				}

				offset += span.Length;
			}
		}

		/// <summary>
		/// Draws strike-through lines for <see cref="TextLayout"/> text.
		/// </summary>
		/// <param name="context">A Skybound.Cairo.DrawingContext with which to draw the text.</param>
		/// <param name="clipRegion">The clipping region in layout space.</param>
		/// <param name="flags">Rendering hints that instruct the method how to draw the text.</param>
		/// <param name="topLeftOrigin">The location of the upper-left corner of the layout in local space.</param>
		/// <param name="layout">The text composition to draw.</param>
		protected virtual void DrawStrikethroughs(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout)
		{
			// Expand default values into the run.
			AttributeRun<bool?> strikethroughs = layout.AttributeMap.GetRun(AttributeKeys.TextStrikethrough);

			// When no strikethrough run is set and the default is off, there is nothing to draw,
			// and this saves flattening the font attributes.
			if (strikethroughs.IsEmpty)
			{
				if (!layout.DefaultTextEffects.Strikethrough)
					return;
			}

			strikethroughs = strikethroughs.ApplyFallback(layout.TextLength, layout.DefaultTextEffects.Strikethrough);
			AttributeRun<Brush?> brushes = layout.AttributeMap.GetRun(AttributeKeys.TextBrush).ApplyFallback(layout.TextLength, layout.DefaultTextEffects.Brush);


			// Isolate just strikethrough and brush values in a new attribute map.
			AttributeMap strikethroughMap = AttributeMap.Empty.SetRun(AttributeKeys.TextStrikethrough, strikethroughs).SetRun(AttributeKeys.TextBrush, brushes);

			AttributeRun<FontAttributes> allFonts = null;

			int offset = 0;

			foreach (AttributeSpan<TextEffects> span in strikethroughMap.GetFlattenedTextEffects(TextEffects.Empty))
			{
				if (span.Value.Strikethrough)
				{
					// The font attributes are flattened lazily, once and only when some span has
					// strikethrough.
					if (allFonts == null)
						allFonts = new AttributeRun<FontAttributes>(layout.AttributeMap.GetFlattenedFontAttributes(layout.DefaultFontAttributes).ToArray()).ApplyFallback(layout.TextLength, layout.DefaultFontAttributes);

					int fontOffset = offset;

					foreach (AttributeSpan<FontAttributes> font in allFonts.EnumerateRange(offset, span.Length))
					{
						float x_height = font.Value.GetFontFace().Metrics.CapHeight;

						foreach (TextFrame clusterFrame in layout.GetClusterFrames(fontOffset, font.Length).MergeRuns())
						{
							RectD clusterBounds = clusterFrame.Bounds.OffsetCopy(topLeftOrigin);

							TextRowFrame rowFrame = layout.GetRowFrames().ElementAtOrDefault(clusterFrame.RowIndex);

							// The line is centred half the cap height above the baseline. The
							// local is named x_height, but it is filled from CapHeight.
							int top = (int)(clusterBounds.Y + rowFrame.Baseline - x_height * 0.5);

							context.FillRect(span.Value.Brush, clusterBounds.X, top, clusterBounds.Width, GetDefaultLineThickness(font.Value.Size));
						}

						fontOffset += font.Length;
					}
				}

				offset += span.Length;
			}
		}

		/// <summary>Gets the default line thickness in pixels for the specified font size.</summary>
		/// <param name="fontSize">Size of the font.</param>
		/// <returns>The amount of pixels the line should be thick.</returns>
		public static int GetDefaultLineThickness(float fontSize)
		{
			// Maps font size to a whole pixel count of at least 1, growing by one pixel every 16
			// points above 4. For example, size 12 gives ceil(8/16) = 1, size 20 gives ceil(16/16)
			// = 1, and size 21 gives ceil(17/16) = 2. Sizes of 4 or below still give 1.
			return (int)Math.Max(1, Math.Ceiling((fontSize - 4) / 16));
		}

	}

}
