using System;

namespace Skybound.TextRendering
{
    /// <summary>
    /// Metrics defining characteristics of a <see cref="IFontFace"/> and all of its glyphs.
    /// </summary>
    /// <remarks>
    /// Font metrics may change based on how the font is rendered; for instance: antialiased vs non-antialiased rendering
    /// or rendering at a specified DPI.
    /// </remarks>
    [Serializable]
    public struct FontMetrics : IEquatable<FontMetrics>
    {
        private float _InternalLeading;
        private float _CapHeight;
        private float _Descent;
        private float _LineGap;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="internalLeading">An exclusive padding area above the first line.</param>
        /// <param name="capHeight">The height of a capital portion of a character above the baseline.</param>
        /// <param name="descent">The height of a descender portion of a character below the baseline.</param>
        /// <param name="lineGap">Spacing between two possibly straddling characters (those with an ascender portion and a descender portion) when drawn on separate lines.</param>
        public FontMetrics(float internalLeading, float capHeight, float descent, float lineGap)
        {
            _InternalLeading = internalLeading;
            _CapHeight = capHeight;
            _Descent = descent;
            _LineGap = lineGap;
        }

        /// <summary>
        /// Gets or sets an exclusive padding area above the first line.
        /// </summary>
        public float InternalLeading
        {
            get { return _InternalLeading; }
            set { _InternalLeading = value; }
        }

        /// <summary>
        /// Gets or sets the height of a capital portion of a character above the baseline.
        /// </summary>
        public float CapHeight
        {
            get { return _CapHeight; }
            set { _CapHeight = value; }
        }

        /// <summary>
        /// Gets the height of the ascender portion of a straddling character above the baseline.
        /// </summary>
        public float Ascent
        {
            // Ascent excludes line gap and descent. For example, internal leading 2 and cap height
            // 10 give an ascent of 12.
            get { return _InternalLeading + _CapHeight; }
        }

        /// <summary>
        /// Gets the depth of a descender portion of a character below the baseline.
        /// </summary>
        public float Descent
        {
            get { return _Descent; }
            set { _Descent = value; }
        }

        /// <summary>
        /// Gets the height between the lowest point of a descender portion of a character to the tallest point of the ascender portion of a straddling character above the baseline.
        /// </summary>
        public float Height
        {
            // The sum includes the line gap. For example, 2 + 10 + 3 + 1 gives a height of 16.
            get { return _InternalLeading + _CapHeight + _Descent + _LineGap; }
        }

        /// <summary>
        /// Gets the spacing between the descenders and ascenders of straddling characters when drawn on separate lines.
        /// </summary>
        public float LineGap { get { return _LineGap; } }

        /// <remarks>
        /// This is useful is you are stacking controls and do not want there to be extra space between bottom of one and the top of another.
        /// </remarks>
        public float HeightWithoutLineGap
        {
            // Same as Height minus the line gap. With the values above this gives 15.
            get { return _InternalLeading + _CapHeight + Descent; }
        }

        #region Equality, Cloning

        public bool Equals(FontMetrics other)
        {
            // Uses float ==, so NaN fields make an instance unequal to itself, while 0 and -0
            // compare equal.
            return _InternalLeading == other._InternalLeading && _CapHeight == other._CapHeight && _Descent == other._Descent && LineGap == other.LineGap;
        }

        public override int GetHashCode()
        {
            // Each field's hash is shifted by a different amount so that swapped field values do
            // not cancel out in the XOR.
            return typeof(FontMetrics).GetHashCode() ^ _InternalLeading.GetHashCode() ^ (_CapHeight.GetHashCode() << 7) ^ (_Descent.GetHashCode() << 14) ^ (_LineGap.GetHashCode() << 21);
        }

        public override bool Equals(Object obj)
        {
            return obj is FontMetrics && Equals((FontMetrics)obj);
        }

        public static bool operator ==(FontMetrics a, FontMetrics b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FontMetrics a, FontMetrics b)
        {
            return !a.Equals(b);
        }
        #endregion

        public override string ToString()
        {
            // LineGap is not printed on its own, but it is included in the printed Height.
            return "InternalLeading=" + InternalLeading + ", CapHeight=" + CapHeight + ", Descent=" + Descent + ", Height=" + Height;
        }
    }
}
