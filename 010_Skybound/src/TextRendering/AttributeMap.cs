/*
 * Stores, for each attribute key, a run of values over character ranges, held as an array of
 * key/run pairs. Every change returns a new map built from a copied or extended array, so an
 * existing map never changes. ApplyFontAttributes and ApplyTextEffects chain one SetRun call per
 * attribute that the given value marks as set, each call updating that key's run over the range.
 * The two flattening methods gather every span boundary across a group of related runs, sort them,
 * and read each run at the start of each interval between neighbouring boundaries, falling back to
 * defaults, to yield one combined span per interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skybound.TextRendering;

namespace Skybound.TextRendering
{
    /// <summary>Represents an immutable collection of attributes and their applicable text ranges.</summary>
    public sealed class AttributeMap
    {
        /// <summary>Gets an empty attribute map.</summary>
        public static readonly AttributeMap Empty = new AttributeMap(new KeyValuePair<object, object>[0]);

        /// <summary>
        /// Keys are AttributeKey&lt;T&gt; instances and values are the AttributeRun&lt;T&gt; for
        /// the same T; both are typed as object so keys of different T can share one array. Pairs
        /// keep insertion order, lookups scan linearly, and the array is never written after
        /// construction.
        /// </summary>
        private readonly KeyValuePair<object, object>[] KeyToRunMap;


        /// <summary>
        /// Takes the array as given without copying it, so each caller passes an array that no
        /// other map holds.
        /// </summary>
        private AttributeMap(KeyValuePair<object, object>[] keyToRunMap)
        {
            KeyToRunMap = keyToRunMap;
        }


        /// <summary>Gets whether this map contains no attributes.</summary>
        public bool IsEmpty => KeyToRunMap.Length == 0;


        /// <summary>Gets the runs defined by the specified attribute key.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <c>null</c>.</exception>
        public AttributeRun<T> GetRun<T>(AttributeKey<T> key)
        {
            // validate arguments
            Require.NotNull(key, nameof(key));

            // The comparison is by reference, so two AttributeKey instances with the same name are
            // different keys; a run can only be found again through the same key instance used to
            // set it.
            int index = Array.FindIndex(KeyToRunMap, pair => pair.Key == (object)key);
            // A key that was never set reads as an empty run rather than failing.
            if (index >= 0)
                return (AttributeRun<T>)KeyToRunMap[index].Value;

            return AttributeRun<T>.Empty;
        }

        /// <summary>Returns a new attribute map which defines the specified attribute run.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <c>null</c>.</exception>
        public AttributeMap SetRun<T>(AttributeKey<T> key, AttributeRun<T> run)
        {
            // Wraps the run in a function that ignores the current run; a null run is turned into
            // an empty run by the other overload.
            return SetRun(key, r => run);
        }

        /// <summary>Returns a new attribute map which defines the specified attribute run.</summary>
        /// <exception cref="ArgumentNullException">One or more arguments are <c>null</c>.</exception>
        public AttributeMap SetRun<T>(AttributeKey<T> key, Func<AttributeRun<T>, AttributeRun<T>> updateRun)
        {
            // validate arguments
            Require.NotNull(key, nameof(key));
            Require.NotNull(updateRun, nameof(updateRun));

            // create the run
            int index = Array.FindIndex(KeyToRunMap, p => p.Key == (object)key);
            // The cast holds because pairs only enter through this method, where the key's T and
            // the run's T are the same type argument.
            AttributeRun<T> currentRun = (index < 0 ? AttributeRun<T>.Empty
                : (AttributeRun<T>)KeyToRunMap[index].Value);
            // A null result is stored as an empty run, so the key stays in the map instead of
            // being removed.
            AttributeRun<T> newRun = updateRun(currentRun) ?? AttributeRun<T>.Empty;

            // create the key-to-run map
            var pair = new KeyValuePair<object, object>(key, newRun);
            // A key not yet present is inserted at the end position, so the lookup index of every
            // earlier key is unchanged.
            if (index < 0)
                return new AttributeMap(ArrayHelpers.Insert(KeyToRunMap, KeyToRunMap.Length, pair));
            else
            {
                // Array clone is a shallow copy of the pairs, so the runs are shared and only this
                // map's slot is replaced, leaving the current instance's array untouched.
                var newKeyToRunMap = (KeyValuePair<object, object>[])KeyToRunMap.Clone();
                newKeyToRunMap[index] = pair;

                return new AttributeMap(newKeyToRunMap);
            }
        }

        /// <summary>Gets the sequence of attribute runs defined in this instance.</summary>
        public IEnumerable<KeyValuePair<object, object>> KeysAndRuns => KeyToRunMap;

        /// <summary>Gets the key type from the specified key.</summary>
        public static Type GetKeyType(object attributeKey)
        {
            // Recovers T from an untyped key, such as one read from KeysAndRuns; for example an
            // AttributeKey<int> gives typeof(int), while null or any other object gives null.
            if (attributeKey == null)
                return null;

            Type type = attributeKey.GetType();
            if (!type.IsGenericType)
                return null;

            // Rejects generic types other than AttributeKey, such as a List<int> passed as a key.
            if (type.GetGenericTypeDefinition() != typeof(AttributeKey<>))
                return null;

            return type.GetGenericArguments()[0];
        }


        /// <summary>Returns a new attribute map which is the same as this one, but with the specified font attributes applied to the range of characters.</summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is negative.</exception>
        public AttributeMap ApplyFontAttributes(int index, int count, FontAttributes font)
        {
            // Holds the result of each SetRun in turn, so every set attribute is applied to the
            // map produced by the previous one.
            AttributeMap map = this;

            // validate
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));

            // The index check comes first, so a negative index throws even when count is zero; a
            // zero or negative count then returns this map unchanged.
            if (count <= 0)
                return map;

            // Only attributes the value marks as set are applied; for the others the existing runs
            // are left as they are, so applying a value that sets only the size keeps the family
            // already in the range. Each call hands the range and the value to the current run's
            // Replace.
            if (font.ShouldSerializeFamily())
                map = map.SetRun(AttributeKeys.FontFamily, run => run.Replace(index, count, font.Family));

            if (font.ShouldSerializeSize())
                map = map.SetRun(AttributeKeys.FontSize, run => run.Replace(index, count, font.Size));

            if (font.ShouldSerializeStretch())
                map = map.SetRun(AttributeKeys.FontStretch, run => run.Replace(index, count, font.Stretch));

            if (font.ShouldSerializeStyle())
                map = map.SetRun(AttributeKeys.FontStyle, run => run.Replace(index, count, font.Style));

            if (font.ShouldSerializeVariant())
                map = map.SetRun(AttributeKeys.FontVariant, run => run.Replace(index, count, font.Variant));

            if (font.ShouldSerializeWeight())
                map = map.SetRun(AttributeKeys.FontWeight, run => run.Replace(index, count, font.Weight));

            return map;
        }

        /// <summary>Returns a new attribute map which is the same as this one, but with the specified text effects applied to the range of characters.</summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is negative.</exception>
        public AttributeMap ApplyTextEffects(int index, int count, TextEffects effects)
        {
            // Accumulates each SetRun result in the same way as the font method, one step per set
            // effect.
            var map = this;

            // validate
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));

            // As with fonts, a negative index has already thrown; a count of zero or less returns
            // the map unchanged.
            if (count <= 0)
                return map;

            // Each effect is applied only when marked as set, so effects not given keep their
            // existing runs over the range.
            if (effects.ShouldSerializeBrush())
                map = map.SetRun(AttributeKeys.TextBrush, run => run.Replace(index, count, effects.Brush));

            if (effects.ShouldSerializeHighlight())
                map = map.SetRun(AttributeKeys.TextHighlight, run => run.Replace(index, count, effects.Highlight));

            if (effects.ShouldSerializeHighlightInflate())
                map = map.SetRun(AttributeKeys.TextHighlightInflate, run => run.Replace(index, count, effects.HighlightInflate));

            if (effects.ShouldSerializeHighlightRadius())
                map = map.SetRun(AttributeKeys.TextHighlightRadius, run => run.Replace(index, count, effects.HighlightRadius));

            if (effects.ShouldSerializeShadowBrush())
                map = map.SetRun(AttributeKeys.TextShadowBrush, run => run.Replace(index, count, effects.ShadowBrush));

            if (effects.ShouldSerializeShadowOffset())
                map = map.SetRun(AttributeKeys.TextShadowOffset, run => run.Replace(index, count, effects.ShadowOffset));

            if (effects.ShouldSerializeShadowBlurRadius())
                map = map.SetRun(AttributeKeys.TextShadowBlurRadius, run => run.Replace(index, count, effects.ShadowBlurRadius));

            if (effects.ShouldSerializeUnderlineBrush())
                map = map.SetRun(AttributeKeys.TextUnderlineBrush, run => run.Replace(index, count, effects.UnderlineBrush));

            if (effects.ShouldSerializeUnderlineThickness())
                map = map.SetRun(AttributeKeys.TextUnderlineThickness, run => run.Replace(index, count, effects.UnderlineThickness));

            if (effects.ShouldSerializeUnderlineStyle())
                map = map.SetRun(AttributeKeys.TextUnderlineStyle, run => run.Replace(index, count, effects.UnderlineStyle));

            if (effects.ShouldSerializeStrikethrough())
                map = map.SetRun(AttributeKeys.TextStrikethrough, run => run.Replace(index, count, effects.Strikethrough));

            return map;
        }


        /// <summary>
        /// Yields the start offset of each span and then the end offset after the last one; span
        /// lengths 3 and 5 give 0, 3 and 8.
        /// </summary>
        private IEnumerable<int> EnumerateSpanIndexes<T>(IEnumerable<AttributeSpan<T>> spans)
        {
            // Without this flag an empty sequence would still yield 0, adding a boundary for a run
            // that has no spans.
            bool appended = false;

            int index = 0;
            foreach (var span in spans)
            {
                yield return index;
                index += span.Length;
                appended = true;
            }
            if (appended)
                yield return index;
        }

        /// <summary>Returns a collection of attribute spans which describe all combinations of font attributes specified in the attribute map, ignoring unspecified attributes.</summary>
        public IEnumerable<AttributeSpan<FontAttributes>> GetFlattenedFontAttributes(FontAttributes defaultAttributes)
        {
            // build a list of all indexes where any of the font attribute spans begins or ends
            var splits = new HashSet<int>();
            // The set merges the boundaries of all six font runs; an offset shared by several runs
            // is kept once.
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.FontFamily).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.FontSize).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.FontWeight).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.FontStyle).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.FontStretch).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.FontVariant).Spans));
            // Sorting puts the boundaries in ascending order so each neighbouring pair forms one
            // interval. Family spans of 4 and 6 give 0, 4 and 10, a size span of 7 gives 0 and 7,
            // and together they give 0, 4, 7 and 10, that is intervals of lengths 4, 3 and 3.
            int[] splitList = splits.ToArray();
            Array.Sort(splitList);

            // split the spans at all the divisions
            for (int i = 0; i < splitList.Length - 1; i++)
            {
                // When no font run has spans the array is empty and the loop yields nothing; a
                // single boundary also yields nothing.
                int start = splitList[i];
                // Positive, because the boundaries are distinct and sorted.
                int length = splitList[i + 1] - start;

                FontAttributes attributes = new FontAttributes();

                // A value in the run at the interval start takes precedence; otherwise the default
                // family is used, and if that is also null the family is left unset.
                string family = GetRun(AttributeKeys.FontFamily)[start] ?? defaultAttributes.Family;
                if (family != null)
                    attributes.Family = family;

                // For value types the default counts only when the default marks it as set,
                // because the property itself always has some value.
                float? size = GetRun(AttributeKeys.FontSize)[start] ?? (defaultAttributes.ShouldSerializeSize() ? (float?)defaultAttributes.Size : null);
                if (size != null)
                    attributes.Size = size.Value;

                FontWeight? weight = GetRun(AttributeKeys.FontWeight)[start] ?? (defaultAttributes.ShouldSerializeWeight() ? (FontWeight?)defaultAttributes.Weight : null);
                if (weight != null)
                    attributes.Weight = weight.Value;

                FontStyle? style = GetRun(AttributeKeys.FontStyle)[start] ?? (defaultAttributes.ShouldSerializeStyle() ? (FontStyle?)defaultAttributes.Style : null);
                if (style != null)
                    attributes.Style = style.Value;

                FontStretch? stretch = GetRun(AttributeKeys.FontStretch)[start] ?? (defaultAttributes.ShouldSerializeStretch() ? (FontStretch?)defaultAttributes.Stretch : null);
                if (stretch != null)
                    attributes.Stretch = stretch.Value;

                FontVariant? variant = GetRun(AttributeKeys.FontVariant)[start] ?? (defaultAttributes.ShouldSerializeVariant() ? (FontVariant?)defaultAttributes.Variant : null);
                if (variant != null)
                    attributes.Variant = variant.Value;

                // Within one interval no run changes value, so reading every run at its start
                // describes the whole interval.
                yield return new AttributeSpan<FontAttributes>(length, attributes);
            }
        }

        /// <summary>
        /// Flattens the eleven text effect runs into spans of combined TextEffects, in the same way
        /// as the font method: merged boundaries, one interval per neighbouring pair, values read
        /// at each interval start.
        /// </summary>
        public IEnumerable<AttributeSpan<TextEffects>> GetFlattenedTextEffects(TextEffects defaultEffects)
        {
            // build a list of all indexes where any of the effect attribute spans begins or ends
            var splits = new HashSet<int>();
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextBrush).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextHighlight).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextHighlightInflate).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextHighlightRadius).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextShadowBlurRadius).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextShadowBrush).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextShadowOffset).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextStrikethrough).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextUnderlineBrush).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextUnderlineStyle).Spans));
            splits.AddRange(EnumerateSpanIndexes(GetRun(AttributeKeys.TextUnderlineThickness).Spans));
            // The sorted union of boundaries from all effect runs; with no spans in any of them,
            // no spans are produced.
            int[] splitList = splits.ToArray();
            Array.Sort(splitList);

            // split the spans at all the divisions
            for (int i = 0; i < splitList.Length - 1; i++)
            {
                // Each interval runs from this boundary to the next, so the yielded lengths sum to
                // the last boundary minus the first.
                int start = splitList[i];
                int length = splitList[i + 1] - start;
                TextEffects effects = new TextEffects();

                // A run value at the interval start wins; otherwise the default brush is used only
                // if the defaults mark it as set, and with neither the brush stays unset.
                Brush? brush = GetRun(AttributeKeys.TextBrush)[start] ?? (defaultEffects.ShouldSerializeBrush() ? (Brush?)defaultEffects.Brush : null);
                if (brush != null)
                    effects.Brush = brush.Value;

                Brush? highlight = GetRun(AttributeKeys.TextHighlight)[start] ?? (defaultEffects.ShouldSerializeHighlight() ? (Brush?)defaultEffects.Highlight : null);
                if (highlight != null)
                    effects.Highlight = highlight.Value;

                Padding32? highlightInflate = GetRun(AttributeKeys.TextHighlightInflate)[start] ?? (defaultEffects.ShouldSerializeHighlightInflate() ? (Padding32?)defaultEffects.HighlightInflate : null);
                if (highlightInflate != null)
                    effects.HighlightInflate = highlightInflate.Value;

                RectRadiusD? highlightRadius = GetRun(AttributeKeys.TextHighlightRadius)[start] ?? (defaultEffects.ShouldSerializeHighlightRadius() ? (RectRadiusD?)defaultEffects.HighlightRadius : null);
                if (highlightRadius != null)
                    effects.HighlightRadius = highlightRadius.Value;

                int? shadowBlurRadius = GetRun(AttributeKeys.TextShadowBlurRadius)[start] ?? (defaultEffects.ShouldSerializeShadowBlurRadius() ? (int?)defaultEffects.ShadowBlurRadius : null);
                if (shadowBlurRadius != null)
                    effects.ShadowBlurRadius = shadowBlurRadius.Value;

                Brush? shadowBrush = GetRun(AttributeKeys.TextShadowBrush)[start] ?? (defaultEffects.ShouldSerializeShadowBrush() ? (Brush?)defaultEffects.ShadowBrush : null);
                if (shadowBrush != null)
                    effects.ShadowBrush = shadowBrush.Value;

                Point32? shadowOffset = GetRun(AttributeKeys.TextShadowOffset)[start] ?? (defaultEffects.ShouldSerializeShadowOffset() ? (Point32?)defaultEffects.ShadowOffset : null);
                if (shadowOffset != null)
                    effects.ShadowOffset = shadowOffset.Value;

                // Strikethrough follows the same rule, so a default marked as set can supply false
                // as well as true.
                bool? strikethrough = GetRun(AttributeKeys.TextStrikethrough)[start] ?? (defaultEffects.ShouldSerializeStrikethrough() ? (bool?)defaultEffects.Strikethrough : null);
                if (strikethrough != null)
                    effects.Strikethrough = strikethrough.Value;

                Brush? underlineBrush = GetRun(AttributeKeys.TextUnderlineBrush)[start] ?? (defaultEffects.ShouldSerializeUnderlineBrush() ? (Brush?)defaultEffects.UnderlineBrush : null);
                if (underlineBrush != null)
                    effects.UnderlineBrush = underlineBrush.Value;

                TextLineStyle? underlineStyle = GetRun(AttributeKeys.TextUnderlineStyle)[start] ?? (defaultEffects.ShouldSerializeUnderlineStyle() ? (TextLineStyle?)defaultEffects.UnderlineStyle : null);
                if (underlineStyle != null)
                    effects.UnderlineStyle = underlineStyle.Value;

                int? underlineThickness = GetRun(AttributeKeys.TextUnderlineThickness)[start] ?? (defaultEffects.ShouldSerializeUnderlineThickness() ? (int?)defaultEffects.UnderlineThickness : null);
                if (underlineThickness != null)
                    effects.UnderlineThickness = underlineThickness.Value;

                // One span per interval, in ascending order of position.
                yield return new AttributeSpan<TextEffects>(length, effects);
            }
        }
    }
}
