/*
 * Builds a CoreText font for a set of FontAttributes and measures its metrics by drawing a glyph.
 * The constructor first asks the shared NSFontManager for the requested family, traits and weight.
 * If that fails, it falls back to any installed font with matching traits. It wraps the resulting
 * NSFont's descriptor in a CTFont. It then gets metrics through GetOpticalMetrics, which caches
 * results in a static table. Each cached entry is measured once by rendering "H" into a small
 * bitmap and scanning its rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AppKit;

using CoreGraphics;
using CoreText;

using Foundation;

using ObjCRuntime;

using Skybound.TextRendering;

namespace Skybound.XApp.CoreText
{
    /// <summary>
    /// Encapsulates a CTFont object.
    /// </summary>
    public class CoreTextFontFace : IFontFace
    {
        /// <summary>
        /// Cache shared by every instance and by CoreTextLayout, keyed by PostScript name, size and
        /// symbolic traits; nothing here removes entries.
        /// </summary>
        private static Dictionary<string, FontMetrics> OpticalMetrics = new Dictionary<string, FontMetrics>();
        private readonly FontAttributes _Attributes;
        private readonly FontMetrics _Metrics;

        public CoreTextFontFace(FontAttributes attributes)
        {
            // Italic, stretch and Bold map onto font manager traits; a Normal stretch adds neither
            // Condensed nor Expanded.
            NSFontTraitMask traits = 0;
            if (attributes.Italic) traits |= NSFontTraitMask.Italic;
            if (attributes.Stretch < FontStretch.Normal) traits |= NSFontTraitMask.Condensed;
            else if (attributes.Stretch > FontStretch.Normal) traits |= NSFontTraitMask.Expanded;
            if (attributes.Bold) traits |= NSFontTraitMask.Bold;
            // Only SemiBold changes the requested weight; every other FontWeight asks for 5, and
            // heavier text relies on the Bold trait instead.
            var weight = attributes.Weight == FontWeight.SemiBold ? 8 : 5;

            var font = NSFontManager.SharedFontManager.FontWithFamily(attributes.Family, traits, weight, attributes.Size);

            // Fallback path: the family was not found with these traits, so the first installed
            // font name that has the same traits is used instead.
            if (font == null)
            {
                var newFamily = NSFontManager.SharedFontManager.AvailableFontNamesWithTraits(traits).EmptyIfNull().FirstOrDefault();
                if (newFamily == null)
                {
                    // Second attempt keeps only the Bold trait, so a bold request can still match
                    // when no font has the exact stretch or slant.
                    traits &= ~NSFontTraitMask.Condensed;
                    traits &= ~NSFontTraitMask.Expanded;
                    traits &= ~NSFontTraitMask.Italic;
                    newFamily = NSFontManager.SharedFontManager.AvailableFontNamesWithTraits(traits).EmptyIfNull().FirstOrDefault();
                    if (newFamily == null) throw new InvalidOperationException("Failed to find a suitable font for " + attributes);
                }

                font = NSFont.FromFontName(newFamily, attributes.Size);
                if (font == null) throw new InvalidOperationException("Failed to find a suitable font for " + attributes);
            }

            // The NSFont's descriptor attributes are rebuilt as a CTFontDescriptor so the layout
            // code can work with a CTFont at the requested size.
            CTFont = new CTFont(new CTFontDescriptor(new CTFontDescriptorAttributes(font.FontDescriptor.FontAttributes)), attributes.Size);
            _Attributes = attributes;
            _Metrics = GetOpticalMetrics(CTFont);
        }

        public CTFont CTFont { get; private set; }

        public FontAttributes Attributes { get { return _Attributes; } }
        public FontMetrics Metrics { get { return _Metrics; } }

        public static FontMetrics GetOpticalMetrics(CTFont font)
        {
            Require.NotNull(font, "font");

            // Example key for a 12 point font: PostScript name, then ":12;" and the integer value
            // of its symbolic traits, so the same face at two sizes gets two entries.
            var key = font.PostScriptName + ":" + font.Size + ";" + (int)font.SymbolicTraits;
            FontMetrics result;
            // Measures only on a cache miss and stores the result before returning it.
            if (!OpticalMetrics.TryGetValue(key, out result)) OpticalMetrics.Add(key, result = MeasureOpticalMetrics(font));
            return result;
        }

        private static FontMetrics MeasureOpticalMetrics(CTFont font)
        {
            // Have to render the glyph for some custom fonts to return accurate bounding rects
            var w = (int)font.AscentMetric / 3;
            // The bitmap is a third of the ascent wide and twice the ascent tall; an ascent of 12
            // gives a 4 by 24 pixel image with 16 bytes per row.
            var h = (int)(font.AscentMetric * 2);
            var image = new NSBitmapImageRep(IntPtr.Zero, w, h, 8, 4, true, false, NSColorSpace.CalibratedRGB, w * 4, 0);
            // The global graphics state is saved before the bitmap context becomes current and
            // restored after drawing, so the caller's current context comes back.
            NSGraphicsContext.GlobalSaveGraphicsState();
            var g = NSGraphicsContext.FromBitmap(image);
            g.ShouldAntialias = false;
            NSGraphicsContext.CurrentContext = g;
            var str = new NSMutableAttributedString("H");
            // The CTFont handle is wrapped as an NSFont so the attributed string can draw with it.
            str.AddAttribute(NSStringAttributeKey.Font, ObjCRuntime.Runtime.GetNSObject<NSFont>(font.Handle), new NSRange(0, str.Length));
            str.AddAttribute(NSStringAttributeKey.ForegroundColor, NSColor.White, new NSRange(0, 1));
            str.AddAttribute(NSStringAttributeKey.BackgroundColor, NSColor.Black, new NSRange(0, 1));
            str.DrawString(new CGRect(0, 0, image.Size.Width, image.Size.Height), NSStringDrawingOptions.UsesLineFragmentOrigin);
            g.FlushGraphics();
            NSGraphicsContext.GlobalRestoreGraphicsState();

            // Each 4-byte RGBA pixel is read as one int, so a pixel whose bytes are all 0xFF reads
            // as -1 and one whose bytes are all zero reads as 0.
            var data = new int[image.BytesPerRow/4 * (int)image.Size.Height];
            System.Runtime.InteropServices.Marshal.Copy(image.BitmapData, data, 0, data.Length);
            image.Dispose();

            var result = new FontMetrics(0, 0, 0, 0);
            // Rows are scanned in buffer order. State 0 counts rows before white appears into
            // InternalLeading. State 1 counts rows holding white into CapHeight. State 2 counts
            // the following rows with neither value into Descent. A row whose first decisive pixel
            // is 0 ends the scan.
            int state = 0;
            for (int y = 0; y < h; ++y)
            {
                int rowState = 0;
                int rowIndex = y * w;
                for (int x = 0; x < w; ++x)
                {
                    int pixel = data[rowIndex + x];
                    // Only the first -1 or 0 pixel in a row decides its rowState; later pixels in
                    // that row are not examined.
                    if (pixel == -1)
                    {
                        rowState = 1;
                        break;
                    }
                    else if (pixel == 0)
                    {
                        rowState = 2;
                        break;
                    }
                }

                if (state == 0)
                {
                    if (rowState == 0) result.InternalLeading += 1;
                    else if (rowState == 1)
                    {
                        state = 1;
                        result.CapHeight += 1;
                    }
                    else break;
                }
                else if (state == 1)
                {
                    if (rowState == 1) result.CapHeight += 1;
                    else if (rowState == 0)
                    {
                        state = 2;
                        result.Descent += 1;
                    }
                    else break;
                }
                else
                {
                    if (rowState == 0) result.Descent += 1;
                    else break;
                }
            }

            return result;
        }
    }
}
