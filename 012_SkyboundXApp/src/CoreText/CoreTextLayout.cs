/*
 * Lays out text with CoreText for the TextLayout base class and exposes the results as cluster
 * frames, row frames and a character-to-cluster map. An NSMutableAttributedString holds the text
 * plus one trailing hair space, which is why TextLength is one less than the string's length.
 * There are two lazy caches. The frame lists are rebuilt by UpdateFrames. The string's attributes
 * are rebuilt by UpdateAttributeMap, guarded by AttributeMapValid. Each property-change hook
 * clears the caches that change depends on. Every frame query calls UpdateFrames first, and
 * UpdateFrames calls UpdateAttributeMap before typesetting, so attributes are current whenever
 * frames are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using AppKit;

using CoreGraphics;
using CoreText;

using Foundation;

using ObjCRuntime;

using Skybound.TextRendering;

namespace Skybound.XApp.CoreText
{
    /// <summary>
    /// The frame lists are built together and cleared together, and a null in any of them means the
    /// layout must be redone.
    /// </summary>
    public sealed class CoreTextLayout : TextLayout
    {
        private readonly NSMutableAttributedString AttributedString;
        private Size32? _Size;
        private List<int> _CharIndexToClusterFrameMap;
        private List<TextFrame> _ClusterFrames;
        private List<TextRowFrame> _RowFrames;
        private bool AttributeMapValid;

        /// <summary>
        /// Direct objc_msgSend bindings, used by GetText to read the string's UTF-16 bytes.
        /// </summary>
        [DllImport("libobjc", EntryPoint = "objc_msgSend")]
        private static extern IntPtr IntPtr_objc_msgSend_nint(IntPtr receiver, IntPtr selector, nint parameter);

        [DllImport("libobjc", EntryPoint = "objc_msgSend")]
        private static extern IntPtr IntPtr_objc_msgSend(IntPtr receiver, IntPtr selector);

        public CoreTextLayout()
        {
            // The hair space is the terminator. It gives an empty layout a character to attach
            // attributes to, and it gives the caret a final cluster after the last real character.
            AttributedString = new NSMutableAttributedString("\u200A");
        }

        public NSMutableAttributedString GetAttributedString()
        {
            // Attributes are brought up to date before the shared mutable string is handed out.
            UpdateAttributeMap();
            return AttributedString;
        }

        protected override void OnLayoutSizeChanged(Size32 oldLayoutSize)
        {
            // A new layout size only moves line breaks, so attributes stay valid.
            InvalidateFrames();
        }

        protected override void OnParagraphAlignmentChanged(TextAlignment oldParagraphAlignment)
        {
            InvalidateFrames();
            InvalidateAttributeMap();
        }

        protected override void OnWordWrapChanged(bool oldWordWrap)
        {
            InvalidateFrames();
            InvalidateAttributeMap();
        }

        protected override void OnDefaultFontAttributesChanged(FontAttributes oldDefaultFontAttributes)
        {
            InvalidateFrames();
            InvalidateAttributeMap();
        }

        protected override void OnDefaultTextEffectsChanged(TextEffects oldDefaultTextEffects)
        {
            // Effects such as colour and underline do not change glyph geometry, so frames are
            // kept.
            InvalidateAttributeMap();
        }

        protected override void OnAttributeMapChanged(AttributeMap oldAttributeMap)
        {
            // Frames are cleared only when the flattened font runs differ; a change that only
            // touches text effects keeps the current layout.
            if (!oldAttributeMap.GetFlattenedFontAttributes(XPlatform.Current.DialogFont | DefaultFontAttributes).SequenceEqual(AttributeMap.GetFlattenedFontAttributes(XPlatform.Current.DialogFont | DefaultFontAttributes))) InvalidateFrames();
            InvalidateAttributeMap();
        }

        public override void ReplaceText(int startIndex, int count, string text)
        {
            // Indices refer to the text before the terminator, which stays at the end of the
            // string.
            AttributedString.Replace(new NSRange(startIndex, count), text);
            InvalidateFrames();
            InvalidateAttributeMap();
        }

        public override string GetText()
        {
            return GetText(true);
        }

        private unsafe string GetText(bool trimTerminator)
        {
            // Encodes the string as UTF-16 little-endian and reads that data's byte pointer as
            // chars. The terminator is dropped when trimming, so a string of length 5 yields 4
            // characters, or all 5 for layout.
            return new string((char*)IntPtr_objc_msgSend(IntPtr_objc_msgSend_nint(AttributedString.LowLevelValue, new Selector("dataUsingEncoding:").Handle, (nint)(ulong)NSStringEncoding.UTF16LittleEndian), new Selector("bytes").Handle), 0, (int)(AttributedString.Length - (trimTerminator ? 1 : 0)));
        }

        public override int TextLength
        {
            get { return (int)AttributedString.Length - 1; }
        }

        public override int GetClusterFrameIndex(int charIndex)
        {
            UpdateFrames();
            // Valid indices run from 0 up to one past the last entry that UpdateFrames appends, so
            // the position after the text also resolves to a cluster.
            if (charIndex < 0 || charIndex >= _CharIndexToClusterFrameMap.Count) throw new ArgumentOutOfRangeException("charIndex");
            return _CharIndexToClusterFrameMap[charIndex];
        }

        public override IReadOnlyList<TextFrame> GetClusterFrames()
        {
            UpdateFrames();
            return _ClusterFrames;
        }

        public override IReadOnlyList<TextRowFrame> GetRowFrames()
        {
            UpdateFrames();
            return _RowFrames;
        }

        public override RectD[] GetDrawingRects(int charIndex, int count)
        {
            // Consecutive cluster frames in the range are merged into runs, giving one rectangle
            // per merged run rather than one per glyph.
            return GetClusterFrames(charIndex, count).MergeRuns().Select(s => s.Bounds).ToArray();
        }

        public override Size32 GetSize()
        {
            UpdateFrames();
            // Each row's bounds is widened to whole pixels before the union, so a row spanning x
            // 0.3 to 10.6 contributes 0 to 11. The size is cached until frames are invalidated.
            return (_Size ?? (_Size = _RowFrames.Select(r => r.Bounds.ToRect32FloorCeiling().ToRectD()).UnionRectangle().Size.ToSize32())).Value;
        }

        private void InvalidateFrames()
        {
            _ClusterFrames = null;
            _RowFrames = null;
            _CharIndexToClusterFrameMap = null;
            _Size = null;
        }

        private void UpdateFrames()
        {
            // Frames are reused while all three lists exist.
            if (_ClusterFrames != null && _RowFrames != null && _CharIndexToClusterFrameMap != null) return;

            switch (TextLength)
            {
                // Empty text bypasses CoreText and uses one zero-width cluster and row, as tall as
                // the dialog font merged with the default attributes.
                case 0:
                    {
                        var fontFace = XPlatform.Current.DialogFont | DefaultFontAttributes;
                        var metrics = fontFace.GetFontFace().Metrics;
                        var height = metrics.Height;
                        _ClusterFrames = new List<TextFrame>
                        {
                            new TextFrame(0, 0, 0, new RectD(0, 0, 0, height), false, false)
                        };
                        _RowFrames = new List<TextRowFrame>
                        {
                            new TextRowFrame(0, 0, new RectD(0, 0, 0, height), metrics.Ascent)
                        };
                        _CharIndexToClusterFrameMap = new List<int>
                        {
                            0
                        };
                        return;
                    }
                default:
                    {
                        UpdateAttributeMap();
                        using (var framesetter = new CTFramesetter(AttributedString))
                        {
                            var text = GetText(false);
                            var path = new CGPath();
                            // Without word wrap, the width is effectively unbounded, so lines
                            // break only at newline characters.
                            path.AddRect(new CGRect(0, 0, WordWrap ? LayoutSize.Width : float.MaxValue, float.MaxValue));
                            // The whole string is laid out, terminator included, so the final
                            // cluster stands for the position after the text.
                            var frame = framesetter.GetFrame(new NSRange(0, AttributedString.Length), path, new CTFrameAttributes());
                            var clusterFrames = new List<TextFrame>();
                            var rowFrames = new List<TextRowFrame>();
                            var charmap = new List<int>();
                            int line = 0;
                            double y = 0;
                            int clusterIndex = 0;
                            foreach (var ctLine in frame.GetLines())
                            {
                                nfloat ascent, descent, leading;
                                // The returned width is the line's typographic width. Ascent,
                                // descent and leading come back through out parameters and are
                                // enlarged below.
                                var typoWidth = ctLine.GetTypographicBounds(out ascent, out descent, out leading);
                                var runs = ctLine.GetGlyphRuns();

                                // Measure optical font metrics
                                var opticalMetrics = new FontMetrics[runs.Length];
                                // Each line's ascent, descent and leading become the largest of
                                // CoreText's values and the optical metrics of every run's font,
                                // so mixed fonts share one baseline with enough room.
                                for (int i = 0; i < runs.Length; ++i)
                                {
                                    opticalMetrics[i] = CoreTextFontFace.GetOpticalMetrics(runs[i].GetAttributes().Font);
                                    ascent = (nfloat)Math.Max(ascent, opticalMetrics[i].Ascent);
                                    descent = (nfloat)Math.Max(descent, opticalMetrics[i].Descent);
                                    leading = (nfloat)Math.Max(leading, opticalMetrics[i].LineGap);
                                }

                                // Merge runs, create clusters
                                for (int i = 0; i < runs.Length; ++i)
                                {
                                    var run = runs[i];
                                    var om = opticalMetrics[i];
                                    var glyphCount = run.GlyphCount;
                                    var positions = run.GetPositions();
                                    var sizes = run.GetAdvances();
                                    var indices = run.GetStringIndices();
                                    bool rtl = run.Status == CTRunStatus.RightToLeft;
                                    bool doNewLine = false;
                                    var range = run.StringRange;
                                    // A run ending in "\r\n" drops the glyph for "\n" and zeroes
                                    // the width of the "\r" glyph. The last kept glyph's char
                                    // count then reaches the run's end, so it covers both
                                    // characters.
                                    if (range.Length >= 2 && text[(int)(range.Location + range.Length - 2)] == '\r' && text[(int)(range.Location + range.Length - 1)] == '\n')
                                    {
                                        --glyphCount;
                                        sizes[glyphCount - 1] = CGSize.Empty;
                                        doNewLine = true;
                                    }
                                    else if (range.Length >= 1 && text[(int)(range.Location + range.Length - 1)] == '\n')
                                    {
                                        sizes[glyphCount - 1] = CGSize.Empty;
                                        doNewLine = true;
                                    }

                                    // Left-to-right glyphs are appended in order. Right-to-left
                                    // glyphs are all inserted at one index, so they end up in
                                    // reverse of the order they are visited.
                                    if (!rtl) clusterIndex = clusterFrames.Count;
                                    for (int j = 0; j < glyphCount; ++j)
                                    {
                                        var charCount = 0;
                                        // A cluster's char count is the distance to the string
                                        // index of the next glyph in logical order, or to the
                                        // run's end for the last one. For an LTR run at 5 with
                                        // length 3 and indices 5, 6, 7, each count is 1. An RTL
                                        // run lists indices in reverse, so it looks at the
                                        // previous glyph.
                                        if (rtl) charCount = (j == 0 ? (int)(run.StringRange.Location + run.StringRange.Length) : (int)indices[j - 1]) - (int)indices[j];
                                        else charCount = (j == glyphCount - 1 ? (int)(run.StringRange.Location + run.StringRange.Length) : (int)indices[j + 1]) - (int)indices[j];
                                        // Top is the line's top plus its ascent, minus this font's
                                        // optical ascent, so each glyph box sits on the shared
                                        // baseline and is as tall as its own font.
                                        var rect = new RectD(positions[j].X, y + ascent - om.Ascent, sizes[j].Width, om.Height);
                                        clusterFrames.Insert(clusterIndex, new TextFrame((int)indices[j], charCount, line, rect, rtl, doNewLine));
                                        if (!rtl) ++clusterIndex;
                                    }
                                }

                                // Construct rows
                                var stringRange = ctLine.StringRange;
                                var firstX = ctLine.GetOffsetForStringIndex(stringRange.Location);
                                // A row starts at the x offset of its first character, is as wide
                                // as the typographic width, and is as tall as ascent plus descent
                                // plus leading. The row's top is y, and each line's height is
                                // added to y after it.
                                rowFrames.Add(new TextRowFrame((int)stringRange.Location, (int)stringRange.Length, new RectD(firstX, y, typoWidth, ascent + descent + leading), ascent));
                                y += ascent + descent + leading;

                                ++line;
                            }
                            framesetter.Dispose();

                            // Create string->cluster map
                            for (int i = 0; i < clusterFrames.Count; ++i)
                            {
                                var frame_ = clusterFrames[i];
                                var endIndex = frame_.CharIndex + frame_.CharCount;
                                while (charmap.Count < endIndex) charmap.Add(0);
                                for (int j = 0; j < frame_.CharCount; ++j) charmap[frame_.CharIndex + j] = i;
                            }

                            // Update ending char frame so it covers the final line; Insert ending charmap entry
                            var lastLineBounds = rowFrames[rowFrames.Count - 1].Bounds;
                            var endFrame = clusterFrames[clusterFrames.Count - 1];
                            // The last cluster is the terminator. It is made zero width and
                            // stretched to the last row's top and height so a caret there spans
                            // the full final line.
                            endFrame.Bounds = new RectD(endFrame.Bounds.X, lastLineBounds.Y, 0, lastLineBounds.Height);
                            clusterFrames[clusterFrames.Count - 1] = endFrame;
                            // One extra entry points at the last cluster, so the index one past
                            // its characters also maps to it.
                            charmap.Add(clusterFrames.Count - 1);

                            _ClusterFrames = clusterFrames;
                            _CharIndexToClusterFrameMap = charmap;
                            _RowFrames = rowFrames;
                        }
                        break;
                    }
            }
        }

        private void InvalidateAttributeMap()
        {
            AttributeMapValid = false;
        }

        private void UpdateAttributeMap()
        {
            if (AttributeMapValid) return;
            // Every attribute on the string is replaced first, so earlier fonts and effects do not
            // linger across ranges that changed.
            var paragraph = new NSMutableDictionary();
            // Any alignment other than Left or Right is laid out as centred.
            var paragraphAlignment =
                ParagraphAlignment == TextAlignment.Left ? NSTextAlignment.Left :
                ParagraphAlignment == TextAlignment.Right ? NSTextAlignment.Right : NSTextAlignment.Center;
            var wordWrap =
                WordWrap ? NSLineBreakMode.ByWordWrapping : NSLineBreakMode.Clipping;
            paragraph[NSStringAttributeKey.ParagraphStyle] = new NSMutableParagraphStyle { Alignment = paragraphAlignment, LineBreakMode = wordWrap };

            // The default font covers the whole string, terminator included, before per-run fonts
            // are applied over it.
            var dfont = ((XPlatform.Current.DialogFont | DefaultFontAttributes).GetFontFace() as CoreTextFontFace).CTFont;
            paragraph[NSStringAttributeKey.Font] = ObjCRuntime.Runtime.GetNSObject<NSFont>(dfont.Handle);

            AttributedString.SetAttributes(paragraph, new NSRange(0, AttributedString.Length));

            var runPos = 0;
            foreach (var it in AttributeMap.GetFlattenedFontAttributes(XPlatform.Current.DialogFont | DefaultFontAttributes))
            {
                var ctfont = (it.Value.GetFontFace() as CoreTextFontFace).CTFont;
                // A run that ends at TextLength is lengthened by one so it also covers the
                // terminator. With TextLength 10 and runs of 6 and 4, the second range is (6, 5).
                var length = runPos + it.Length == TextLength ? it.Length + 1 : it.Length;
                AttributedString.AddAttribute(NSStringAttributeKey.Font, ObjCRuntime.Runtime.GetNSObject<NSFont>(ctfont.Handle), new NSRange(runPos, length));
                runPos += it.Length;
            }

            // Missing effect ranges up to TextLength are filled with the default effects, so the
            // spans below cover the text without gaps.
            var effects = new AttributeRun<TextEffects>(AttributeMap.GetFlattenedTextEffects(DefaultTextEffects).ToArray())
                .ApplyFallback(TextLength, DefaultTextEffects);

            runPos = 0;
            foreach (var span in effects.EnumerateRange(0, TextLength))
            {
                var range = new NSRange(runPos, span.Length);

                // Each effect attribute is added only when the span's value says it should be
                // serialized; otherwise the reset at the start leaves it absent.
                if (span.Value.ShouldSerializeBrush())
                    AttributedString.AddAttribute(NSStringAttributeKey.ForegroundColor, ToNSColor(span.Value.Brush), range);

                if (span.Value.ShouldSerializeShadowBrush())
                    AttributedString.AddAttribute(NSStringAttributeKey.Shadow, new NSShadow
                    {
                        ShadowBlurRadius = (nfloat)span.Value.ShadowBlurRadius,
                        ShadowOffset = new CGSize((nfloat)span.Value.ShadowOffset.X, (nfloat)(-span.Value.ShadowOffset.Y)),
                        ShadowColor = ToNSColor(span.Value.ShadowBrush),
                    }, range);

                if (span.Value.ShouldSerializeStrikethrough())
                    AttributedString.AddAttribute(NSStringAttributeKey.StrikethroughStyle, NSNumber.FromObject(NSUnderlineStyle.Single), range);

                if (span.Value.ShouldSerializeUnderlineBrush())
                    AttributedString.AddAttribute(NSStringAttributeKey.UnderlineColor, ToNSColor(span.Value.UnderlineBrush), range);

                // Double maps to a double underline and None adds nothing; every other style
                // becomes a single underline.
                if (span.Value.ShouldSerializeUnderlineStyle() || span.Value.ShouldSerializeUnderlineThickness())
                {
                    if (span.Value.UnderlineStyle == TextLineStyle.Double) AttributedString.AddAttribute(NSStringAttributeKey.UnderlineStyle, NSNumber.FromObject(NSUnderlineStyle.Double), range);
                    else if (span.Value.UnderlineStyle != TextLineStyle.None) AttributedString.AddAttribute(NSStringAttributeKey.UnderlineStyle, NSNumber.FromObject(NSUnderlineStyle.Single), range);
                }

                runPos += span.Length;
            }

            AttributeMapValid = true;
        }

        private NSColor ToNSColor(Brush brush)
        {
            // Each colour component is divided by 256 to give the fractional device RGBA that
            // NSColor expects.
            return NSColor.FromDeviceRgba(brush.SolidColor.Red / 256.0f, brush.SolidColor.Green / 256.0f, brush.SolidColor.Blue / 256.0f, brush.SolidColor.Alpha / 256.0f);
        }
    }
}
