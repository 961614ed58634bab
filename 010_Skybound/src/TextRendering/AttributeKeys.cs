/*
 * Maps text-effect attribute keys to the matching values on a TextEffects instance. The static
 * keys name each attribute and carry its value type. A lookup table pairs the effect keys with
 * getters, and GetValueForKey uses that table to return a value, or null when the effect does not
 * report the property as set. The font keys (FontFamily through FontVariant) have no entry in the
 * table, so they cannot be read this way.
 */
using System;
using System.Collections.Generic;

namespace Skybound.TextRendering
{
	public static class AttributeKeys
	{
		public static readonly AttributeKey<string> FontFamily = new AttributeKey<string>("FontFamily");
		public static readonly AttributeKey<float?> FontSize = new AttributeKey<float?>("FontSize");
		public static readonly AttributeKey<FontWeight?> FontWeight = new AttributeKey<FontWeight?>("FontWeight");
		public static readonly AttributeKey<FontStyle?> FontStyle = new AttributeKey<FontStyle?>("FontStyle");
		public static readonly AttributeKey<FontStretch?> FontStretch = new AttributeKey<FontStretch?>("FontStretch");
		public static readonly AttributeKey<FontVariant?> FontVariant = new AttributeKey<FontVariant?>("FontVariant");
		public static readonly AttributeKey<Brush?> TextBrush = new AttributeKey<Brush?>("TextBrush");
		public static readonly AttributeKey<Brush?> TextHighlight = new AttributeKey<Brush?>("TextHighlight");
		public static readonly AttributeKey<Padding32?> TextHighlightInflate = new AttributeKey<Padding32?>("TextHighlightInflate");
		public static readonly AttributeKey<RectRadiusD?> TextHighlightRadius = new AttributeKey<RectRadiusD?>("TextHighlightRadius");
		public static readonly AttributeKey<int?> TextShadowBlurRadius = new AttributeKey<int?>("TextShadowBlurRadius");
		public static readonly AttributeKey<Brush?> TextShadowBrush = new AttributeKey<Brush?>("TextShadowBrush");
		public static readonly AttributeKey<Point32?> TextShadowOffset = new AttributeKey<Point32?>("TextShadowOffset");
		public static readonly AttributeKey<Brush?> TextUnderlineBrush = new AttributeKey<Brush?>("TextUnderlineBrush");
		public static readonly AttributeKey<int?> TextUnderlineThickness = new AttributeKey<int?>("TextUnderlineThickness");
		public static readonly AttributeKey<TextLineStyle?> TextUnderlineStyle = new AttributeKey<TextLineStyle?>("TextUnderlineStyle");
		public static readonly AttributeKey<bool?> TextStrikethrough = new AttributeKey<bool?>("TextStrikethrough");

		/// <summary>
		/// Each getter returns the property only when its ShouldSerialize check is true; otherwise
		/// it returns a typed null. For example, if ShouldSerializeShadowBlurRadius() is false,
		/// TextShadowBlurRadius yields a null int? rather than the stored radius.
		/// </summary>
		static readonly Dictionary<object, Func<TextEffects, object>> KeyToGetValueMethodMap = new Dictionary<object, Func<TextEffects, object>>
		{
			{ TextBrush, e => e.ShouldSerializeBrush() ? e.Brush : (Brush?)null },
			{ TextHighlight, e => e.ShouldSerializeHighlight() ? e.Highlight : (Brush?)null },
			{ TextHighlightInflate, e => e.ShouldSerializeHighlightInflate() ? e.HighlightInflate : (Padding32?)null },
			{ TextHighlightRadius, e => e.ShouldSerializeHighlightRadius() ? e.HighlightRadius : (RectRadiusD?)null },
			{ TextShadowBlurRadius, e => e.ShouldSerializeShadowBlurRadius() ? e.ShadowBlurRadius : (int?)null },
			{ TextShadowBrush, e => e.ShouldSerializeShadowBrush() ? e.ShadowBrush : (Brush?)null },
			{ TextShadowOffset, e => e.ShouldSerializeShadowOffset() ? e.ShadowOffset : (Point32?)null },
			{ TextUnderlineBrush, e => e.ShouldSerializeUnderlineBrush() ? e.UnderlineBrush : (Brush?)null },
			{ TextUnderlineThickness, e => e.ShouldSerializeUnderlineThickness() ? e.UnderlineThickness : (int?)null },
			{ TextUnderlineStyle, e => e.ShouldSerializeUnderlineStyle() ? e.UnderlineStyle : (TextLineStyle?)null },
			{ TextStrikethrough, e => e.ShouldSerializeStrikethrough() ? e.Strikethrough : (bool?)null },
		};

		/// <summary>
		/// Looks up the getter for the key, runs it against the effects, and casts the boxed result
		/// back to the key's type T.
		/// </summary>
		public static T GetValueForKey<T>(this TextEffects effects, AttributeKey<T> key)
		{
			// A null key is rejected before the table is searched.
			Require.NotNull(key, "key");

			Func<TextEffects, object> getValueFunction;
			// Any key not in the table, including each of the font keys, throws ArgumentException
			// instead of returning a default.
			if (!KeyToGetValueMethodMap.TryGetValue(key, out getValueFunction))
			{
				throw new ArgumentException(nameof(key));
			}

			// Every mapped T is a nullable or reference type, so a null result from the getter
			// casts cleanly to T.
			return (T)getValueFunction(effects);
		}
	}
}
