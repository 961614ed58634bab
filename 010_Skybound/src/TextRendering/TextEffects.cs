using System;
using System.Text;
using System.Xml.Serialization;

namespace Skybound.TextRendering
{
    /// <summary>
    /// A structure containing the Skybound drawing effects of a rendered glyph.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The definition of the Skybound drawing effect data structure includes a brush 
    /// for a drawing a highlight that conforms to the glyph's contour as well as whether or not to draw an underline or strikethrough.
    /// </para>
    /// </remarks>
    [Serializable]
    public struct TextEffects : IEquatable<TextEffects>
    {
        /// <summary>
        /// Every field of the default value is null or zero, so Empty reports nothing to serialize
        /// and is the identity for Merge and the | operator.
        /// </summary>
        public static readonly TextEffects Empty = new TextEffects();

        /// <summary>
        /// Held as object so that null can mean "never assigned", which keeps the property getter
        /// apart from ShouldSerializeBrush.
        /// </summary>
        private object _Brush;
        /// <summary>
        /// Null whenever none of the five out-of-line values is assigned. Every setter below
        /// rebuilds or drops the instance so that this holds, and Equals depends on it.
        /// </summary>
        private ExtendedFields _ExtendedFields;

        /// <summary>
        /// Bits 0-2 store UnderlineStyle plus one, so 0 means unassigned. For example,
        /// TextLineStyle.Single is stored as (int)Single + 1.
        /// </summary>
        private const int UNDERLINE_MASK = 7;
        /// <summary>
        /// Bits 3-4 form a tri-state: 0 is unassigned, only bit 3 is explicitly false, and both
        /// bits are true.
        /// </summary>
        private const int STRIKETHROUGH_MASK = 1 << 3 | 1 << 4;
        private const int STRIKETHROUGH_OFF = 1 << 3;
        /// <summary>
        /// Bits 6 and 7 record that the shadow offset or blur radius was assigned, because an
        /// assigned value of zero cannot be told from the default otherwise.
        /// </summary>
        private const int SHADOW_OFFSET_ASSIGNED = 1 << 6;
        private const int SHADOW_BLUR_RADIUS_ASSIGNED = 1 << 7;
        private const int SHADOW_OFFSETX_SHIFT = 8;
        /// <summary>
        /// Bits 8-15 and 16-23 each hold one offset coordinate as a signed byte, so each coordinate
        /// keeps only -128..127.
        /// </summary>
        private const int SHADOW_OFFSETX_MASK = 255 << SHADOW_OFFSETX_SHIFT;
        private const int SHADOW_OFFSETY_SHIFT = 16;
        private const int SHADOW_OFFSETY_MASK = 255 << SHADOW_OFFSETY_SHIFT;
        private const int SHADOW_BLURRADIUS_SHIFT = 24;
        /// <summary>
        /// Bits 24-27 hold the blur radius plus one, so 0 means unassigned and the stored radius
        /// ranges from 0 to 14.
        /// </summary>
        private const int SHADOW_BLURRADIUS_MASK = 15 << SHADOW_BLURRADIUS_SHIFT;

        //Info about underline and strikethrough info are including here instead
        //of in the ExtendedFields structure because they're widely used properties
        //which would be a lot less efficient if they were out-of-line.
        private int Flags;

        private object _ShadowBrush;

        #region Constructors

        /// <summary>
        /// Initializes a new instance with the specified brush.
        /// </summary>
        public TextEffects(Brush brush)
            : this()
        {
            Brush = brush;
        }

        /// <summary>
        /// Initializes a new instance with the specified foreground and highlight brushes.
        /// </summary>
        public TextEffects(Brush brush, Brush highlightBrush)
            : this()
        {
            Brush = brush;
            Highlight = highlightBrush;
        }
        #endregion

        #region Brush

        /// <summary>
        /// Gets or sets the brush used to draw the glyphs.
        /// </summary>
        /// <value>The default value is <see cref="Brush.Empty"/>.</value>
        public Brush Brush
        {
            // An unassigned brush reads as Brush.Empty while _Brush stays null.
            get { return (Brush)(_Brush ?? Brush.Empty); }
            set { _Brush = value; }
        }

        /// <summary>
        /// Sets the value of <see cref="Brush"/> to <c>default(<see cref="Brush"/>)</c>.
        /// </summary>
        public void ResetBrush()
        {
            _Brush = null;
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="Brush"/> property differs from the value of <c>default(<see cref="Brush"/>)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeBrush()
        {
            return _Brush != null;
        }
        #endregion

        #region Highlight

        /// <summary>
        /// Gets or sets the brush used to highlight the area
        /// </summary>
        /// <value>The default value is <see cref="Brush.Empty"/>.</value>
        public Brush Highlight
        {
            get { return GetHighlight(_ExtendedFields); }
            set { SetHighlight(ref _ExtendedFields, value); }
        }

        /// <summary>
        /// Sets the value of <see cref="Highlight"/> to <c>default(<see cref="Brush"/>)</c>.
        /// </summary>
        public void ResetHighlight()
        {
            SetHighlight(ref _ExtendedFields, null);
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="Highlight"/> property differs from the value of <c>default(<see cref="Brush"/>)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeHighlight()
        {
            return _ExtendedFields != null && _ExtendedFields.HighlightBrush.HasValue;
        }

        private static Brush GetHighlight(ExtendedFields data)
        {
            // With no extended data the getter returns Brush.Empty. With extended data but no
            // highlight it returns default(Brush). Both cases report the same value only if those
            // two are equal.
            return data == null ? Brush.Empty : data.HighlightBrush ?? default(Brush);
        }

        private static void SetHighlight(ref ExtendedFields data, Brush? brush)
        {
            if (data == null)
            {
                // A fresh ExtendedFields is created only when there is a value to hold, so
                // assigning null to empty data leaves it null.
                data = brush == null ? null : new ExtendedFields(brush, null, null, null, null);
            }
            else
            {
                // ExtendedFields is immutable, so each change builds a new instance. When every
                // slot would end up null the instance is dropped instead. The other Set* helpers
                // follow the same pattern.
                data = brush == null && data.HighlightInflate == null && data.HighlightRadius == null && data.UnderlineBrush == null && data.UnderlineThickness == null ? null : new ExtendedFields(brush, data.HighlightInflate, data.HighlightRadius, data.UnderlineBrush, data.UnderlineThickness);
            }
        }
        #endregion

        #region HighlightInflate

        /// <summary>
        /// Gets or sets the highlight amount to inflate.
        /// </summary>
        public Padding32 HighlightInflate
        {
            get { return GetHighlightInflate(_ExtendedFields); }
            set { SetHighlightInflate(ref _ExtendedFields, value); }
        }

        /// <summary>
        /// Sets the value of <see cref="HighlightInflate"/> to <c>default(<see cref="Padding32"/>)</c>.
        /// </summary>
        public void ResetHighlightInflate()
        {
            SetHighlightInflate(ref _ExtendedFields, null);
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="HighlightInflate"/> property differs from the value of <c>default(<see cref="Padding32"/>)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeHighlightInflate()
        {
            return _ExtendedFields != null && _ExtendedFields.HighlightInflate != null;
        }

        private static Padding32 GetHighlightInflate(ExtendedFields data)
        {
            return data == null ? (Padding32)0 : data.HighlightInflate ?? default(Padding32);
        }

        private static void SetHighlightInflate(ref ExtendedFields data, Padding32? inflate)
        {
            if (data == null)
            {
                data = inflate == null ? null : new ExtendedFields(null, inflate, null, null, null);
            }
            else
            {
                data = data.HighlightBrush == null && inflate == null && data.HighlightRadius == null && data.UnderlineBrush == null && data.UnderlineThickness == null ? null : new ExtendedFields(data.HighlightBrush, inflate, data.HighlightRadius, data.UnderlineBrush, data.UnderlineThickness);
            }
        }
        #endregion

        #region HighlightRadius

        /// <summary>
        /// Gets or sets the highlight radius for rounded corners.
        /// </summary>
        public RectRadiusD HighlightRadius
        {
            get { return GetHighlightRadius(_ExtendedFields); }
            set { SetHighlightRadius(ref _ExtendedFields, value); }
        }

        /// <summary>
        /// Sets the value of <see cref="HighlightRadius"/> to <c>default(<see cref="RectRadiusD"/>)</c>.
        /// </summary>
        public void ResetHighlightRadius()
        {
            SetHighlightRadius(ref _ExtendedFields, null);
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="HighlightRadius"/> property differs from the value of <c>default(<see cref="RectRadiusD"/>)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeHighlightRadius()
        {
            return _ExtendedFields != null && _ExtendedFields.HighlightRadius != null;
        }

        private static RectRadiusD GetHighlightRadius(ExtendedFields data)
        {
            return data == null ? (RectRadiusD)0d : data.HighlightRadius ?? default(RectRadiusD);
        }

        private static void SetHighlightRadius(ref ExtendedFields data, RectRadiusD? radius)
        {
            if (data == null)
            {
                data = radius == null ? null : new ExtendedFields(null, null, radius, null, null);
            }
            else
            {
                data = data.HighlightBrush == null && data.HighlightInflate == null && radius == null && data.UnderlineBrush == null && data.UnderlineThickness == null ? null : new ExtendedFields(data.HighlightBrush, data.HighlightInflate, radius, data.UnderlineBrush, data.UnderlineThickness);
            }
        }
        #endregion

        #region UnderlineBrush

        /// <summary>
        /// Gets or sets the brush to use for drawing the underline.
        /// </summary>
        /// <value>The default value is <see cref="Brush.Empty"/></value>
        /// <remarks>
        /// This property is ignored if <see cref="UnderlineStyle"/> is not <see cref="TextLineStyle.Single"/>.
        /// </remarks>
        public Brush UnderlineBrush
        {
            get { return GetUnderlineBrush(_ExtendedFields); }
            set { SetUnderlineBrush(ref _ExtendedFields, value); }
        }

        /// <summary>
        /// Sets the value of <see cref="UnderlineBrush"/> to <c>default(<see cref="Brush"/>)</c>.
        /// </summary>
        public void ResetUnderlineBrush()
        {
            SetUnderlineBrush(ref _ExtendedFields, null);
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="UnderlineBrush"/> property differs from the value of <c>default(<see cref="Brush"/>)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeUnderlineBrush()
        {
            return _ExtendedFields != null && _ExtendedFields.UnderlineBrush != null;
        }

        private static Brush GetUnderlineBrush(ExtendedFields data)
        {
            return data == null ? Brush.Empty : data.UnderlineBrush ?? default(Brush);
        }

        private static void SetUnderlineBrush(ref ExtendedFields data, Brush? underlineBrush)
        {
            if (data == null)
            {
                data = underlineBrush == null ? null : new ExtendedFields(null, null, null, underlineBrush, null);
            }
            else
            {
                data = data.HighlightBrush == null && data.HighlightInflate == null && data.HighlightRadius == null && underlineBrush == null && data.UnderlineThickness == null ? null : new ExtendedFields(data.HighlightBrush, data.HighlightInflate, data.HighlightRadius, underlineBrush, data.UnderlineThickness);
            }
        }
        #endregion

        #region UnderlineThickness

        /// <summary>
        /// Gets or sets the thickness of the pen used to draw the underline.
        /// </summary>
        /// <remarks>
        /// If <b>0</b>, the thickness is calculated based on the font.
        /// This property is ignored if <see cref="UnderlineStyle"/> is not <see cref="TextLineStyle.Single"/>.
        /// </remarks>
        public int UnderlineThickness
        {
            get { return GetUnderlineThickness(_ExtendedFields); }
            set { SetUnderlineThickness(ref _ExtendedFields, value); }
        }

        /// <summary>
        /// Sets the value of <see cref="UnderlineThickness"/> to <c>default(<see cref="int"/>)</c>.
        /// </summary>
        public void ResetUnderlineThickness()
        {
            SetUnderlineThickness(ref _ExtendedFields, null);
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="UnderlineThickness"/> property differs from the value of <c>default(<see cref="int"/>)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeUnderlineThickness()
        {
            return _ExtendedFields != null && _ExtendedFields.UnderlineThickness != null;
        }

        private static int GetUnderlineThickness(ExtendedFields data)
        {
            return data == null ? 0 : data.UnderlineThickness ?? 0;
        }

        private static void SetUnderlineThickness(ref ExtendedFields data, int? underlineThickness)
        {
            if (data == null)
            {
                data = underlineThickness == null ? null : new ExtendedFields(null, null, null, null, underlineThickness);
            }
            else
            {
                data = data.HighlightBrush == null && data.HighlightInflate == null && data.HighlightRadius == null && data.UnderlineBrush == null && underlineThickness == null ? null : new ExtendedFields(data.HighlightBrush, data.HighlightInflate, data.HighlightRadius, data.UnderlineBrush, underlineThickness);
            }
        }
        #endregion

        #region UnderlineStyle

        /// <summary>
        /// Gets or sets the style of line to draw underneath the glyph.
        /// </summary>
        /// <value>The default value is <see cref="TextLineStyle.None"/>.</value>
        /// <seealso cref="UnderlineThickness"/>
        /// <seealso cref="UnderlineBrush"/>
        public TextLineStyle UnderlineStyle
        {
            // The getter subtracts the +1 bias. An unassigned value (0) clamps to style 0, the
            // same as an explicit style 0, and ShouldSerializeUnderlineStyle tells the two apart.
            get { return (TextLineStyle)Math.Max((Flags & UNDERLINE_MASK) - 1, 0); }
            set
            {
                Flags &= ~UNDERLINE_MASK;
                // The style is masked to three bits before the bias is added; styles 0-4 (Solid to
                // None) are stored as 1-5.
                Flags |= ((int)value & 7) + 1;
            }
        }

        /// <summary>
        /// Sets the value of <see cref="UnderlineStyle"/> to <c>default(<see cref="TextLineStyle"/>)</c>.
        /// </summary>
        public void ResetUnderlineStyle()
        {
            Flags &= ~UNDERLINE_MASK;
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="UnderlineStyle"/> property differs from the value of <c>default(<see cref="TextLineStyle"/>)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeUnderlineStyle()
        {
            return (Flags & UNDERLINE_MASK) != 0;
        }
        #endregion

        #region Strikethrough

        /// <summary>
        /// True to draw a line through the center of the glyph; otherwise, False to not draw a strikethrough for this glyph.
        /// </summary>
        /// <value>The default value is False.</value>
        public bool Strikethrough
        {
            // Only the pattern with both bits set reads as true. The explicitly false pattern and
            // the unassigned pattern both read as false.
            get { return (Flags & STRIKETHROUGH_MASK) == STRIKETHROUGH_MASK; }
            set
            {
                Flags &= ~STRIKETHROUGH_MASK;
                // Writing false still sets the OFF bit. A false that was set on purpose then
                // serializes and overrides when merged.
                Flags |= value ? STRIKETHROUGH_MASK : STRIKETHROUGH_OFF;
            }
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="Strikethrough"/> property differs from the value of <c>default(bool)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeStrikethrough()
        {
            return (Flags & STRIKETHROUGH_MASK) != 0;
        }

        /// <summary>
        /// Sets the value of <see cref="Strikethrough"/> to <c>default(bool)</c>.
        /// </summary>
        public void ResetStrikethrough()
        {
            Flags &= ~STRIKETHROUGH_MASK;
        }
        #endregion

        #region ShadowBrush

        /// <summary>
        /// Gets or sets the brush used to draw the shadow.
        /// </summary>
        /// <value>The default value is <see cref="Brush.Empty"/></value>
        public Brush ShadowBrush 
        {
            get { return (Brush)(_ShadowBrush ?? Brush.Empty); }
            set { _ShadowBrush = value; }
        }

        /// <summary>
        /// Sets the value of <see cref="ShadowBrush"/> to <c>default(<see cref="Brush"/>)</c>.
        /// </summary>
        public void ResetShadowBrush()
        {
            _ShadowBrush = null;
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="ShadowBrush"/> property differs from the value of <c>default(<see cref="Brush"/>)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeShadowBrush()
        {
            return _ShadowBrush != null;
        }
        #endregion

        #region ShadowOffset

        /// <summary>
        /// Gets or sets the offset of the shadow.
        /// </summary>
        /// <value>The default value is (0, 0)</value>
        public Point32 ShadowOffset
        {
            // Casting to sbyte sign-extends each byte, so a stored 0xFF reads back as -1.
            get { return new Point32((sbyte)((Flags & SHADOW_OFFSETX_MASK) >> SHADOW_OFFSETX_SHIFT), (sbyte)((Flags & SHADOW_OFFSETY_MASK) >> SHADOW_OFFSETY_SHIFT)); }
            set
            {
                Flags &= ~SHADOW_OFFSETX_MASK;
                // Values outside -128..127 wrap into the byte. For example, X = 200 is stored as
                // 0xC8 and reads back as -56.
                Flags |= value.X << SHADOW_OFFSETX_SHIFT & SHADOW_OFFSETX_MASK;
                Flags &= ~SHADOW_OFFSETY_MASK;
                Flags |= value.Y << SHADOW_OFFSETY_SHIFT & SHADOW_OFFSETY_MASK;
                // The assigned bit is set even for (0, 0), so an explicit zero offset still
                // overrides when merged.
                Flags |= SHADOW_OFFSET_ASSIGNED;
            }
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="ShadowOffset"/> property differs from the value of <c>default(Point32)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeShadowOffset()
        {
            return (Flags & SHADOW_OFFSET_ASSIGNED) != 0;
        }

        /// <summary>
        /// Sets the value of <see cref="ShadowOffset"/> to <c>default(Point32)</c>.
        /// </summary>
        public void ResetShadowOffset()
        {
            Flags &= ~(SHADOW_OFFSETX_MASK | SHADOW_OFFSETY_MASK | SHADOW_OFFSET_ASSIGNED);
        }
        #endregion

        #region ShadowBlurRadius

        /// <summary>
        /// Gets or sets the radius of the blur applied to the shadow.
        /// </summary>
        public int ShadowBlurRadius
        {
            // The getter removes the +1 bias. Unassigned (0) and an assigned 0 (stored as 1) both
            // read as 0.
            get { return Math.Max(((Flags & SHADOW_BLURRADIUS_MASK) >> SHADOW_BLURRADIUS_SHIFT) - 1, 0); }
            set
            {
                Flags &= ~SHADOW_BLURRADIUS_MASK;
                // The value goes in with a +1 bias and is masked to four bits. Radii above 14
                // wrap, so 15 stores 0 and reads back as 0. A negative input of -1 also stores 0.
                Flags |= value + 1 << SHADOW_BLURRADIUS_SHIFT & SHADOW_BLURRADIUS_MASK;
                Flags |= SHADOW_BLUR_RADIUS_ASSIGNED;
            }
        }

        /// <summary>
        /// Allows customization of XML serialization (see Xml Serialization).
        /// </summary>
        /// <returns><b>true</b> if the value of the <see cref="ShadowBlurRadius"/> property differs from the value of <c>default(int)</c> and should be persisted; otherwise, <b>false</b>.</returns>
        public bool ShouldSerializeShadowBlurRadius()
        {
            return (Flags & SHADOW_BLUR_RADIUS_ASSIGNED) != 0;
        }

        /// <summary>
        /// Sets the value of <see cref="ShadowBlurRadius"/> to <c>default(int)</c>.
        /// </summary>
        public void ResetShadowBlurRadius()
        {
            Flags &= ~(SHADOW_BLURRADIUS_MASK | SHADOW_BLUR_RADIUS_ASSIGNED);
        }
        #endregion

        #region Equality, Cloning

        public bool Equals(TextEffects other)
        {
            // _ExtendedFields is compared through the static object.Equals, which handles null.
            // This works because empty extended data is always stored as null. Flags are compared
            // raw, so an unassigned value and an explicit default value make two effects unequal.
            return Equals(_Brush, other._Brush) && Equals(_ExtendedFields, other._ExtendedFields) && Flags == other.Flags && Equals(_ShadowBrush, other._ShadowBrush);
        }

        public override int GetHashCode()
        {
            // Equal values give equal hashes only if ExtendedFields.GetHashCode agrees with its
            // value-based Equals.
            return (_Brush == null ? 0 : _Brush.GetHashCode()) ^ (_ExtendedFields == null ? 0 : _ExtendedFields.GetHashCode()) ^ Flags ^ (_ShadowBrush == null ? 0 : _ShadowBrush.GetHashCode());
        }

        public override bool Equals(object obj)
        {
            return obj is TextEffects && Equals((TextEffects)obj);
        }

        public static bool operator ==(TextEffects a, TextEffects b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(TextEffects a, TextEffects b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            if (ShouldSerializeBrush())
            {
                result.Append("Brush=").Append(Brush);
            }
            if (ShouldSerializeHighlight())
            {
                if (result.Length > 0) result.Append(", ");
                result.Append("Highlight=").Append(Highlight);
            }
            if (ShouldSerializeUnderlineBrush())
            {
                if (result.Length > 0) result.Append(", ");
                result.Append("UnderlineBrush=").Append(UnderlineBrush);
            }
            if (ShouldSerializeUnderlineThickness())
            {
                if (result.Length > 0) result.Append(", ");
                result.Append("UnderlineThickness=").Append(UnderlineThickness);
            }
            if (ShouldSerializeUnderlineStyle())
            {
                if (result.Length > 0) result.Append(", ");
                result.Append("UnderlineStyle=").Append(UnderlineStyle);
            }
            if (ShouldSerializeStrikethrough())
            {
                if (result.Length > 0) result.Append(", ");
                result.Append("Strikethrough=").Append(Strikethrough);
            }
            if (ShouldSerializeShadowBrush())
            {
                if (result.Length > 0) result.Append(", ");
                result.Append("ShadowBrush=").Append(ShadowBrush);
            }
            if (ShouldSerializeShadowOffset())
            {
                if (result.Length > 0) result.Append(", ");
                result.Append("ShadowOffset=").Append(ShadowOffset);
            }
            if (ShouldSerializeShadowBlurRadius())
            {
                if (result.Length > 0) result.Append(", ");
                result.Append("ShadowBlurRadius=").Append(ShadowBlurRadius);
            }
            return result.ToString();
        }

        public static implicit operator TextEffects(Brush input)
        {
            return new TextEffects(input);
        }

        /// <summary>
        /// Returns a value indicating if any property differs from the default value and should be serialized.
        /// </summary>
        public Boolean ShouldSerialize()
        {
            // Any nonzero Flags already covers the flag-based checks. A non-null _ExtendedFields
            // implies at least one out-of-line value was assigned.
            return Flags != 0 || ShouldSerializeBrush() || _ExtendedFields != null || ShouldSerializeShadowBrush() || ShouldSerializeStrikethrough() || ShouldSerializeUnderlineBrush() || ShouldSerializeUnderlineThickness() || ShouldSerializeUnderlineStyle() || ShouldSerializeShadowOffset() || ShouldSerializeShadowBlurRadius();
        }

        public void CopyFrom(TextEffects other)
        {
            CopyFrom(other, other);
        }

        /// <summary>
        /// Only the properties that shouldSerializeSource reports as assigned are copied from
        /// copyFrom. Everything else keeps the value already on this instance.
        /// </summary>
        internal void CopyFrom(TextEffects copyFrom, TextEffects shouldSerializeSource)
        {
            // Checking ShouldSerialize* rather than comparing values lets an explicit default,
            // such as Strikethrough = false, still overwrite the target.
            if (shouldSerializeSource.ShouldSerializeBrush())
            {
                Brush = copyFrom.Brush;
            }
            if (shouldSerializeSource.ShouldSerializeHighlight())
            {
                Highlight = copyFrom.Highlight;
            }
            if (shouldSerializeSource.ShouldSerializeHighlightInflate())
            {
                HighlightInflate = copyFrom.HighlightInflate;
            }
            if (shouldSerializeSource.ShouldSerializeHighlightRadius())
            {
                HighlightRadius = copyFrom.HighlightRadius;
            }
            if (shouldSerializeSource.ShouldSerializeUnderlineBrush())
            {
                UnderlineBrush = copyFrom.UnderlineBrush;
            }
            if (shouldSerializeSource.ShouldSerializeUnderlineThickness())
            {
                UnderlineThickness = copyFrom.UnderlineThickness;
            }
            if (shouldSerializeSource.ShouldSerializeUnderlineStyle())
            {
                UnderlineStyle = copyFrom.UnderlineStyle;
            }
            if (shouldSerializeSource.ShouldSerializeStrikethrough())
            {
                Strikethrough = copyFrom.Strikethrough;
            }
            if (shouldSerializeSource.ShouldSerializeShadowBrush())
            {
                ShadowBrush = copyFrom.ShadowBrush;
            }
            if (shouldSerializeSource.ShouldSerializeShadowOffset())
            {
                ShadowOffset = copyFrom.ShadowOffset;
            }
            if (shouldSerializeSource.ShouldSerializeShadowBlurRadius())
            {
                ShadowBlurRadius = copyFrom.ShadowBlurRadius;
            }
        }

        /// <summary>
        /// original is a by-value copy of a struct, so the caller's argument is not modified and
        /// the merged copy is returned.
        /// </summary>
        public static TextEffects Merge(TextEffects original, TextEffects overwriteWith)
        {
            original.CopyFrom(overwriteWith);
            return original;
        }

        /// <summary>
        /// Same as Merge, with the right operand's assigned properties winning. Chaining a | b | c
        /// applies the assignments from left to right.
        /// </summary>
        public static TextEffects operator |(TextEffects original, TextEffects overwriteWith)
        {
            original.CopyFrom(overwriteWith);
            return original;
        }
        #endregion

        /// <summary>
        /// Holds the rarely used properties out of line so that the struct stays small. Instances
        /// are never mutated after construction, which lets several TextEffects copies share one.
        /// </summary>
        private sealed class ExtendedFields : IEquatable<ExtendedFields>
        {
            public ExtendedFields(Brush? highlightBrush, Padding32? highlightInflate, RectRadiusD? highlightRadius, Brush? underlineBrush, int? underlineThickness)
            {
                HighlightBrush = highlightBrush;
                HighlightInflate = highlightInflate;
                HighlightRadius = highlightRadius;
                UnderlineBrush = underlineBrush;
                UnderlineThickness = underlineThickness;
            }

            public Brush? HighlightBrush { get; private set; }
            public Padding32? HighlightInflate { get; private set; }
            public RectRadiusD? HighlightRadius { get; private set; }
            public Brush? UnderlineBrush { get; private set; }
            public int? UnderlineThickness { get; private set; }

            #region Equality, Cloning

            public bool Equals(ExtendedFields other)
            {
                // Nullable struct comparisons compare the values themselves, and two unassigned
                // slots count as equal.
                return HighlightBrush == other.HighlightBrush && HighlightInflate == other.HighlightInflate && HighlightRadius == other.HighlightRadius && UnderlineBrush == other.UnderlineBrush && UnderlineThickness == other.UnderlineThickness;
            }

            public override int GetHashCode()
            {
                return HighlightBrush.GetHashCode() ^ HighlightInflate.GetHashCode() * 3 ^ HighlightRadius.GetHashCode() * 5 ^ UnderlineBrush.GetHashCode() * 7 ^ UnderlineThickness.GetHashCode() * 11;
            }

            // Empty instances are stored as null, so we don't need to support checking equality with null
            public override bool Equals(Object obj)
            {
                // A null obj fails the type test and returns false.
                return obj is ExtendedFields && Equals((ExtendedFields)obj);
            }

            public static bool operator ==(ExtendedFields a, ExtendedFields b)
            {
                return Equals(a, b);
            }

            public static bool operator !=(ExtendedFields a, ExtendedFields b)
            {
                return !Equals(a, b);
            }
            #endregion
        }
    }
}
