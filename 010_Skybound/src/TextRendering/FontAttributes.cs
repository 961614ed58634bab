/*
 * Holds a font request as an optional family, an optional size and four optional enum attributes,
 * where any part may be left unspecified so that requests can be layered. The four enums share one
 * packed integer, each in its own four-bit field, and a field of zero means unspecified while its
 * getter reports Normal. The ShouldSerialize and Reset methods report and clear which parts are
 * set. CopyFrom, Merge and the | operator use that to overlay only the specified parts of one
 * value onto another. ParsePostscriptName builds a value by matching enum names in the text after
 * a single hyphen.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Skybound.TextRendering
{
    [Serializable]
    public struct FontAttributes : IEquatable<FontAttributes>
    {
        /// <summary>
        /// The default struct value, with every part unspecified.
        /// </summary>
        public static readonly FontAttributes Empty;

        private string _Family;
        private float _Size;
        /// <summary>
        /// Each four-bit field stores the enum value plus one, so zero can mean unspecified; for
        /// example, a style whose enum value is 1 is stored as 2 &lt;&lt; 8, that is 0x0200.
        /// </summary>
        private int Bits;
        private const int WEIGHT_MASK = 0x000F, WEIGHT_SHIFT = 0;
        private const int STRETCH_MASK = 0x00F0, STRETCH_SHIFT = 4;
        private const int STYLE_MASK = 0x0F00, STYLE_SHIFT = 8;
        private const int VARIANT_MASK = 0xF000, VARIANT_SHIFT = 12;

        /// <summary>
        /// Caches each enum's member names once per enum type, ordered longest first, so that when
        /// one name contains another, the longer one is tried first and all of its text is
        /// consumed.
        /// </summary>
        private class EnumNames<TEnum>
        {
            public static readonly string[] SortedNames;
            static EnumNames()
            {
                SortedNames = Enum.GetNames(typeof(TEnum));
                Array.Sort(SortedNames, (a, b) => b.Length.CompareTo(a.Length));
            }
        }

        public FontAttributes(string family)
            : this()
        {
            Family = family;
        }

        public FontAttributes(string family, float size)
            : this()
        {
            Family = family;
            Size = size;
        }

        /// <summary>
        /// Stretch and variant are passed explicitly as Normal, so all four attributes count as
        /// specified, not left unset.
        /// </summary>
        public FontAttributes(string family, float size, bool bold, bool italic)
            : this(family, size, bold ? FontWeight.Bold : FontWeight.Normal, italic ? FontStyle.Italic : FontStyle.Normal, FontStretch.Normal, FontVariant.Normal)
        {
        }

        /// <summary>
        /// Every packed attribute is marked as specified, including those passed as Normal.
        /// </summary>
        public FontAttributes(string family, float size, FontWeight weight, FontStyle style, FontStretch stretch, FontVariant variant)
            : this()
        {
            Family = family;
            Size = size;
            Bits = (((int)weight + 1) << WEIGHT_SHIFT) |
                (((int)style + 1) << STYLE_SHIFT) |
                (((int)stretch + 1) << STRETCH_SHIFT) |
                (((int)variant + 1) << VARIANT_SHIFT);
        }

        /// <summary>
        /// Returns Empty for null or empty input. Only a name with exactly one hyphen is searched;
        /// any other form yields all four attributes set to Normal. Family and size stay
        /// unspecified, so the result can be merged onto another value to supply only the style
        /// parts.
        /// </summary>
        public static FontAttributes ParsePostscriptName(string postscriptName)
        {
            if (string.IsNullOrEmpty(postscriptName))
                return Empty;

            FontWeight weight;
            FontStretch stretch;
            FontStyle style;
            FontVariant variant;

            var parts = (postscriptName ?? "").Split('-');
            if (parts.Length == 2)
            {
                var parts1 = parts[1];
                // Each pass removes the text it matched, so later passes cannot match the same
                // characters; for a suffix of BoldItalic, the weight pass takes Bold and leaves
                // Italic for the passes after it.
                weight = ExtractEnumValueNames(ref parts1, FontWeight.Normal);
                stretch = ExtractEnumValueNames(ref parts1, FontStretch.Normal);
                style = ExtractEnumValueNames(ref parts1, FontStyle.Normal);
                variant = ExtractEnumValueNames(ref parts1, FontVariant.Normal);
            }
            else
            {
                weight = FontWeight.Normal;
                stretch = FontStretch.Normal;
                style = FontStyle.Normal;
                variant = FontVariant.Normal;
            }

            return new FontAttributes(null, 0, weight, style, stretch, variant);
        }

        /// <summary>
        /// Tries names in the cached longest-first order and returns the first one found anywhere
        /// in the string, not only at its start, cutting it out of the ref argument. With no match,
        /// the default is returned and the string is left unchanged.
        /// </summary>
        private static TEnum ExtractEnumValueNames<TEnum>(ref string parts1, TEnum defaultValue)
        {
            var sortedNames = EnumNames<TEnum>.SortedNames;
            for (int i = 0; i < sortedNames.Length; i++)
            {
                int num = parts1.IndexOf(sortedNames[i]);
                if (num >= 0)
                {
                    parts1 = parts1.Remove(num, sortedNames[i].Length);
                    return (TEnum)Enum.Parse(typeof(TEnum), sortedNames[i]);
                }
            }
            return defaultValue;
        }

        public string Family
        {
            // A null family reads as an empty string, yet Equals compares the raw field, so a null
            // family and an empty one are not equal even though both count as unspecified.
            get { return _Family ?? ""; }
            set { _Family = value; }
        }

        public void ResetFamily()
        {
            _Family = null;
        }

        public bool ShouldSerializeFamily()
        {
            return !string.IsNullOrEmpty(_Family);
        }

        public float Size
        {
            get { return _Size; }
            // A negative size clamps to zero, which is also the unspecified value, so it clears
            // the size.
            set { _Size = Math.Max(0, value); }
        }

        public void ResetFontSize()
        {
            _Size = 0;
        }

        public bool ShouldSerializeSize()
        {
            return _Size > 0;
        }

        public bool Bold
        {
            // Any weight at or above Bold in enum order counts as bold; setting false stores an
            // explicit Normal rather than clearing the field.
            get { return Weight >= FontWeight.Bold; }
            set { Weight = value ? FontWeight.Bold : FontWeight.Normal; }
        }

        public bool Italic
        {
            get { return Style >= FontStyle.Italic; }
            set { Style = value ? FontStyle.Italic : FontStyle.Normal; }
        }

        public FontWeight Weight
        {
            get
            {
                // Zero means unset and reads as Normal; otherwise the stored value minus one is
                // the enum value. No shift is applied because this field starts at bit zero.
                int bits = Bits & WEIGHT_MASK;
                return bits != 0 ? (FontWeight)(bits - 1) : FontWeight.Normal;
            }
            set
            {
                Bits &= ~WEIGHT_MASK;
                Bits |= ((int)value + 1);
            }
        }

        public void ResetWeight()
        {
            Bits &= ~WEIGHT_MASK;
        }

        public bool ShouldSerializeWeight()
        {
            return (Bits & WEIGHT_MASK) != 0;
        }

        public FontStretch Stretch
        {
            get
            {
                int bits = Bits & STRETCH_MASK;
                return bits != 0 ? (FontStretch)((bits >> STRETCH_SHIFT) - 1) : FontStretch.Normal;
            }
            set
            {
                Bits &= ~STRETCH_MASK;
                Bits |= ((int)value + 1) << STRETCH_SHIFT;
            }
        }

        public void ResetStretch()
        {
            Bits &= ~STRETCH_MASK;
        }

        public bool ShouldSerializeStretch()
        {
            return (Bits & STRETCH_MASK) != 0;
        }

        public FontStyle Style
        {
            get
            {
                int bits = Bits & STYLE_MASK;
                return bits != 0 ? (FontStyle)((bits >> STYLE_SHIFT) - 1) : FontStyle.Normal;
            }
            set
            {
                Bits &= ~STYLE_MASK;
                Bits |= ((int)value + 1) << STYLE_SHIFT;
            }
        }

        public void ResetStyle()
        {
            Bits &= ~STYLE_MASK;
        }

        public bool ShouldSerializeStyle()
        {
            return (Bits & STYLE_MASK) != 0;
        }

        public FontVariant Variant
        {
            get
            {
                int bits = Bits & VARIANT_MASK;
                return bits != 0 ? (FontVariant)((bits >> VARIANT_SHIFT) - 1) : FontVariant.Normal;
            }
            set
            {
                Bits &= ~VARIANT_MASK;
                Bits |= ((int)value + 1) << VARIANT_SHIFT;
            }
        }

        public void ResetVariant()
        {
            Bits &= ~VARIANT_MASK;
        }

        public bool ShouldSerializeVariant()
        {
            return (Bits & VARIANT_MASK) != 0;
        }

        /// <summary>
        /// True when at least one part is set, so it is false only for a value equal to Empty.
        /// </summary>
        public bool ShouldSerialize()
        {
            return ShouldSerializeFamily() || _Size > 0 || Bits != 0;
        }

        /// <summary>
        /// True if any of the six parts is still unset, for example a value built from a family and
        /// size alone.
        /// </summary>
        public bool AnyUnspecified()
        {
            return !ShouldSerializeFamily() || _Size == 0 ||
                (Bits & WEIGHT_MASK) == 0 || (Bits & STRETCH_MASK) == 0 || (Bits & STYLE_MASK) == 0 || (Bits & VARIANT_MASK) == 0;
        }

        public bool Equals(FontAttributes other)
        {
            // Compares stored state rather than effective values, so an unset weight and an
            // explicit Normal weight are unequal even though both getters return Normal.
            return _Family == other._Family && _Size == other._Size && Bits == other.Bits;
        }

        public override int GetHashCode()
        {
            return (_Family ?? "").GetHashCode() ^ _Size.GetHashCode() ^ Bits.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is FontAttributes && Equals((FontAttributes)obj);
        }

        public static bool operator ==(FontAttributes a, FontAttributes b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FontAttributes a, FontAttributes b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Lists only the specified parts, comma separated; family Arial at size 12 gives "Arial",
        /// Size=12, and Empty gives an empty string.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            if (ShouldSerializeFamily())
            {
                sb.Append('"').Append(Family).Append('"');
            }
            if (ShouldSerializeSize())
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("Size=").Append(Size);
            }
            if (ShouldSerializeWeight())
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("Weight=").Append(Weight);
            }
            if (ShouldSerializeStretch())
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("Stretch=").Append(Stretch);
            }
            if (ShouldSerializeStyle())
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("Style=").Append(Style);
            }
            if (ShouldSerializeVariant())
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("Variant=").Append(Variant);
            }
            return sb.ToString();
        }

        public void CopyFrom(FontAttributes other)
        {
            CopyFrom(other, other);
        }

        /// <summary>
        /// Overlays parts of copyFrom onto this value, but only those that shouldSerializeSource
        /// has set; parts unset there keep their current value here.
        /// </summary>
        internal void CopyFrom(FontAttributes copyFrom, FontAttributes shouldSerializeSource)
        {
            if (shouldSerializeSource.ShouldSerializeFamily())
                Family = copyFrom.Family;
            if (shouldSerializeSource.ShouldSerializeWeight())
                Weight = copyFrom.Weight;
            if (shouldSerializeSource.ShouldSerializeStretch())
                Stretch = copyFrom.Stretch;
            if (shouldSerializeSource.ShouldSerializeStyle())
                Style = copyFrom.Style;
            if (shouldSerializeSource.ShouldSerializeVariant())
                Variant = copyFrom.Variant;
            if (shouldSerializeSource.ShouldSerializeSize())
                Size = copyFrom.Size;
        }

        /// <summary>
        /// original arrives as a copy, so the caller's value is not changed; for example, Arial at
        /// size 12 merged with a value that sets only Bold gives Arial, size 12, Bold.
        /// </summary>
        public static FontAttributes Merge(FontAttributes original, FontAttributes overwriteWith)
        {
            original.CopyFrom(overwriteWith);
            return original;
        }

        /// <summary>
        /// Same overlay as Merge, so a | b keeps a's parts except where b specifies its own.
        /// </summary>
        public static FontAttributes operator |(FontAttributes original, FontAttributes overwriteWith)
        {
            original.CopyFrom(overwriteWith);
            return original;
        }
    }
}
