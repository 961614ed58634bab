using System;

namespace Skybound.Cairo
{
    [Serializable]
    public struct FontExtents : IEquatable<FontExtents>
    {
        /// <summary>
        /// Gets the maximum distance from the font's baseline to its ascent.
        /// </summary>
        public double Ascent { get; set; }

        /// <summary>
        /// Gets the maximum distance from the font's baseline to its descent.
        /// </summary>
        public double Descent { get; set; }

        /// <summary>
        /// Gets the font height.
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// Gets the maximum X advance for the visible glyphs of the font used to draw.
        /// </summary>
        public double MaxXAdvance { get; set; }

        /// <summary>
        /// Gets the maximum Y advance for the visible glyphs of the font used to draw.
        /// </summary>
        public double MaxYAdvance { get; set; }

        #region Object Methods

        public bool Equals(FontExtents other)
        {
            // Exact floating-point comparison; NaN fields make an instance unequal to itself under
            // this method.
            return this.Ascent == other.Ascent
                && this.Descent == other.Descent
                && this.Height == other.Height
                && this.MaxXAdvance == other.MaxXAdvance
                && this.MaxYAdvance == other.MaxYAdvance;
        }

        public override bool Equals(object obj)
        {
            return (obj is FontExtents) && this.Equals((FontExtents)obj);
        }

        public override int GetHashCode()
        {
            // XOR of field hashes, so equal instances always hash alike, which is what Equals
            // requires.
            return this.Ascent.GetHashCode()     ^ this.Descent.GetHashCode()
                 ^ this.Height.GetHashCode()     ^ this.MaxXAdvance.GetHashCode()
                 ^ this.MaxYAdvance.GetHashCode();
        }

        public static bool operator ==(FontExtents a, FontExtents b)
        {
            return a.Equals(b);
        }
        public static bool operator !=(FontExtents a, FontExtents b)
        {
            return !a.Equals(b);
        }

        #endregion
    }
}
