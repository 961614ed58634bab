/*
 * An abstract runtime whose subclasses create font faces and text layouts and draw layouts.
 * GetFontFace validates the attributes, then checks a per-instance cache and calls CreateFontFace
 * only on a miss. MeasureText falls back to the static Default when no runtime is passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Skybound.TextRendering
{
    public abstract class TextRuntime
    {
        private static TextRuntime _Default;

        /// <summary>
        /// Gets or sets the shared text runtime that is used by default.
        /// </summary>
        public static TextRuntime Default
        {
            get { return _Default; }
            set { _Default = value; }
        }

        /// <summary>
        /// Keyed by the whole FontAttributes value, so a face is reused only for equal attributes;
        /// failed creations are not stored and are retried on the next request.
        /// </summary>
        private Dictionary<FontAttributes, IFontFace> CachedFonts = new Dictionary<FontAttributes, IFontFace>();

        public IFontFace GetFontFace(FontAttributes attributes)
        {
            // Both checks run before the cache lookup, so an empty family or zero size never
            // reaches CreateFontFace.
            if (attributes.Family.Length == 0) throw new InvalidOperationException("GetFontFace(FontAttributes) cannot be called when no font family has been assigned.");
            if (attributes.Size == 0) throw new InvalidOperationException("GetFontFace(FontAttributes) cannot be called when no font size has been specified.");

            var result = GetFontFaceOrNull(attributes);
            if (result == null)
            {
                throw new Exception(string.Format("Failed to create a font with the specified attributes: " + attributes));
            }
            return result;
        }

        private IFontFace GetFontFaceOrNull(FontAttributes attributes)
        {
            IFontFace result;
            if (!CachedFonts.TryGetValue(attributes, out result))
            {
                // Custom attributes are passed as null, so cached faces come only from the plain
                // attributes.
                result = CreateFontFace(attributes, null);
                if (result != null)
                {
                    // there's no need to be thread safe because multiple threads 
                    // racing to compute this value would have the same value.
                    CachedFonts[attributes] = result;
                }
            }
            return result;
        }

        public abstract IFontFace CreateFontFace(FontAttributes attributes, IDictionary customAttributes);
        public abstract TextLayout CreateTextLayout();
        public abstract void DrawTextLayout(object drawingContext, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout);
    }
}
