using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Skybound.Syntax.Bnf;

namespace Skybound.Syntax.Css {
    /// <summary>Represents an immutable collection of <see cref="ICssSpan"/> instances representing property values (e.g. colors, fonts, URLs).</summary>
    public abstract class CssSpanSequence : IReadOnlyList<ICssSpan>, ICssFormattable {
        /// <summary>
        /// A single shared empty instance. It holds no state, so it can be handed out from every
        /// factory method and Append.
        /// </summary>
        private static readonly CssSpanSequence _Empty = new EmptySequence();

        /// <summary>Gets the <see cref="CssSpanSequence"/> that represents an empty sequence.</summary>
        public static CssSpanSequence Empty { get { return _Empty; } }

        /// <summary>Gets the <see cref="ICssSpan"/> at the specified index in the collection.</summary>
        /// <value>The <see cref="ICssSpan"/> at the specified index in the collection.</value>
        /// <param name="index">The zero-based index to retrieve the <see cref="ICssSpan"/> of.</param>
        /// <returns>The <see cref="ICssSpan"/> at the specified index.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is less than 0 or greater than or equal to <see cref="Count"/>.</exception>
        public abstract ICssSpan this[int index] { get; }

        /// <summary>Gets the number of <see cref="ICssSpan"/> instances in this collection.</summary>
        public abstract int Count { get; }

        /// <summary>Enumerates the contents of the collection.</summary>
        /// <returns>An <see cref="IEnumerator{T}"/> that can be used to iterate the collection.</returns>
        public abstract IEnumerator<ICssSpan> GetEnumerator();

        /// <summary>
        /// The non-generic enumerator forwards to the generic one, so both walk the same items.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// Returns a new sequence, or one of the existing operands when the other is empty. Neither
        /// operand is changed.
        /// </summary>
        public abstract CssSpanSequence Append(CssSpanSequence sequence);
        /// <summary>
        /// Returns this same instance when no span moves, so callers can test with a reference
        /// comparison whether anything changed.
        /// </summary>
        public abstract CssSpanSequence ReassignTokenOffsets(int firstTokenOffset);

        #region Factory Methods and Queries

        /// <summary>Creates a <see cref="CssSpanSequence"/> instance for the specified span.</summary>
        /// <param name="span">The <see cref="ICssSpan"/> instance to use.</param>
        /// <returns>A new <see cref="CssSpanSequence"/>, or <see cref="Empty"/> if <paramref name="span"/> is <c>null</c>.</returns>
        public static CssSpanSequence Create(ICssSpan span) {
            // A null span gives Empty rather than a one-item sequence that holds null.
            if (span == null) return Empty;
            return new OneValueSequence(span);
        }

        /// <summary>Creates a <see cref="CssSpanSequence"/> instance for the specified span.</summary>
        /// <param name="spans">An array of <see cref="ICssSpan"/> instances to use.</param>
        /// <returns>A new <see cref="CssSpanSequence"/>.</returns>
        public static CssSpanSequence Create(params ICssSpan[] spans) {
            // A null or empty array gives Empty. With two or more spans the array itself is kept
            // without being copied, so the caller must not change it afterwards.
            if (spans == null || spans.Length == 0) return Empty;
            else if (spans.Length == 1) return new OneValueSequence(spans[0]);
            else return new MultiValueSequence(spans);
        }

        /// <summary>Creates a <see cref="CssSpanSequence"/> instance from a sequence of <see cref="BnfCapture"/> instances.</summary>
        /// <param name="captures">An <see cref="IEnumerable{T}"/> containing <see cref="BnfCapture"/> instances.</param>
        /// <param name="tokenSource">Provides access to tokens.</param>
        /// <returns>A new <see cref="CssSpanSequence"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="captures"/> is <c>null</c>.</exception>
        public static CssSpanSequence Create(IEnumerable<BnfCapture> captures, ITokenSource tokenSource) {
            // The name passed to the exception is "result", not "captures".
            if (captures == null) throw new ArgumentNullException("result");
            // A missing token source gives Empty instead of throwing, unlike a missing captures
            // argument.
            if (tokenSource == null) return Empty;

            // Captures that do not convert to a span are dropped, so the result can be shorter
            // than the input or even Empty.
            return Create(captures.Select(cap => CssSpan.FromCapture(cap, tokenSource)).Where(v => v != null).ToArray());
        }

        #endregion

        /// <summary>Produces a CSS string representing the contents of this collection.</summary>
        /// <returns>A <see cref="String"/>.</returns>
        public sealed override string ToString() {
            return ToString(CssFormatting.Default);
        }

        /// <summary>Produces a CSS string representing the contents of this collection.</summary>
        /// <returns>A <see cref="String"/>.</returns>
        public abstract string ToString(CssFormatting formatting);

        private static string[] KeywordValues = new string[] { "initial", "unset", "inherit" };

        /// <summary>Determines if this sequence represents a single explicit defaulting keyword (i.e. <c>initial</c>, <c>unset</c>, or <c>inherit</c>).</summary>
        /// <returns><c>true</c> if this sequence contains only the keyword <c>initial</c>, <c>unset</c>, or <c>inherit</c>; otherwise <c>false</c>.</returns>
        public bool IsExplicitDefaultingKeyword() {
            // True only for a single keyword span whose text is initial, unset or inherit,
            // ignoring case. Any other span alongside it makes the result false.
            return Count == 1 && (this[0].ValueTypes & CssValueTypes.Keyword) == CssValueTypes.Keyword && KeywordValues.Contains(this[0].ToString(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Enumerates all <see cref="ICssSpan"/> instances in the sequence, including nested spans.</summary>
        /// <returns>An <see cref="IEnumerable{T}"/> that can be used to iterate the collection.</returns>
        public System.Collections.Generic.IEnumerable<ICssSpan> EnumerateNested() {
            // Yields depth first: each top-level span is expanded through CssSpan.Enumerate before
            // the next one.
            foreach (ICssSpan span in this) {
                foreach (ICssSpan nested in CssSpan.Enumerate(span)) yield return nested;
            }
        }

        #region Nested Types

        private class EmptySequence : CssSpanSequence {

            /// <summary>
            /// Every index is out of range, because the sequence has no items.
            /// </summary>
            public override ICssSpan this[int index] => throw new ArgumentOutOfRangeException("index");

            public override int Count => 0;

            public override IEnumerator<ICssSpan> GetEnumerator() {
                yield break;
            }

            /// <summary>
            /// Appending to an empty sequence returns the argument itself, with no copy made.
            /// </summary>
            public override CssSpanSequence Append(CssSpanSequence sequence) {
                return sequence;
            }

            public override CssSpanSequence ReassignTokenOffsets(int firstTokenOffset) {
                return this;
            }

            public override string ToString(CssFormatting formatting) {
                return String.Empty;
            }
        }

        private class OneValueSequence : CssSpanSequence {
            private readonly ICssSpan _Span;

            public OneValueSequence(ICssSpan span) {
                _Span = span;
            }

            public override ICssSpan this[int index] {
                get {
                    // Only index 0 is valid here.
                    if (index != 0) throw new ArgumentOutOfRangeException("index");
                    return _Span;
                }
            }

            public override int Count => 1;

            public override IEnumerator<ICssSpan> GetEnumerator() {
                yield return _Span;
            }

            public override CssSpanSequence ReassignTokenOffsets(int firstTokenOffset) {
                ICssSpan offset = _Span.ReassignTokenOffset(firstTokenOffset);
                // A reference comparison: if the span reports no change, this instance is reused.
                return (Object)offset == (Object)_Span ? this : new OneValueSequence(offset);
            }

            public override CssSpanSequence Append(CssSpanSequence sequence) {
                // Appending Empty returns this instance unchanged.
                if (sequence.Count == 0) return this;

                ICssSpan[] array = new ICssSpan[sequence.Count + 1];
                array[0] = _Span;
                // Only the three private sequence kinds are handled. Any other subclass of
                // CssSpanSequence throws here.
                if (sequence is OneValueSequence) {
                    array[1] = sequence[0];
                } else if (sequence is MultiValueSequence) {
                    System.Array.Copy((sequence as MultiValueSequence).SpanArray, 0, array, 1, sequence.Count);
                }
                else {
                    throw new ArgumentException("Support for sequences of type " + sequence.GetType() + " is not implemented.");
                }

                // Create is given an array of two or more items, so it always produces a
                // MultiValueSequence.
                return CssSpanSequence.Create(array);
            }

            public override string ToString(CssFormatting formatting) {
                return _Span.ToString(formatting);
            }
        }

        private class MultiValueSequence : CssSpanSequence {
            internal readonly ICssSpan[] SpanArray;
            /// <summary>
            /// These delimiters are written with no space before them, as in "a, b" or "1/2" or
            /// "f(x)".
            /// </summary>
            private static readonly string[] NoSpaceDelimiters = new string[] { ",", "/", ")" };

            public MultiValueSequence(ICssSpan[] spanArray) {
                SpanArray = spanArray;
            }

            public override ICssSpan this[int index] => SpanArray[index];

            public override int Count => SpanArray.Length;

            public override IEnumerator<ICssSpan> GetEnumerator() {
                return ((IEnumerable<ICssSpan>)SpanArray).GetEnumerator();
            }

            public override CssSpanSequence Append(CssSpanSequence sequence) {
                if (sequence.Count == 0) return this;

                // The copy leaves both source arrays as they were, which keeps every sequence
                // immutable.
                ICssSpan[] array = new ICssSpan[sequence.Count + this.Count];
                System.Array.Copy(SpanArray, array, SpanArray.Length);

                if (sequence is OneValueSequence) {
                    array[SpanArray.Length] = sequence[0];
                }
                else if (sequence is MultiValueSequence) {
                    System.Array.Copy((sequence as MultiValueSequence).SpanArray, 0, array, SpanArray.Length, sequence.Count);
                }
                else {
                    throw new ArgumentException("Support for sequences of type " + sequence.GetType() + " is not implemented.");
                }

                return CssSpanSequence.Create(array);
            }

            /// <summary>
            /// Walks the spans in order, giving each one the running token offset. Each span adds
            /// its own TokenCount, and one more token is counted before every span that is not a
            /// delimiter, to stand for the whitespace between values. For example, three one-token
            /// values starting at offset 5 get offsets 5, 7 and 9.
            /// </summary>
            public override CssSpanSequence ReassignTokenOffsets(int firstTokenOffset) {
                int tokenCount = firstTokenOffset;
                int index = 0;
                ICssSpan[] array = null;
                if (SpanArray.Length > 0) {
                    ICssSpan span = SpanArray[index];
                    for (;;) {
                        // The offset is reassigned only after the previous span has added its
                        // count, so the spans are not independent and the order matters.
                        ICssSpan offset = span.ReassignTokenOffset(tokenCount);
                        if ((Object)offset != (Object)span) {
                            if (array == null) {
                                // Clone on write: the array is copied only when the first span
                                // actually changes, so an unchanged sequence returns this.
                                array = (ICssSpan[])SpanArray.Clone();
                            }
                            array[index] = offset;
                        }
                        if (++index >= SpanArray.Length) break;
                        tokenCount += offset.TokenCount;
                        span = SpanArray[index];
                        if (span.ValueTypes != CssValueTypes.Delimiter) tokenCount++;
                    }
                }

                return array == null ? this : new MultiValueSequence(array);
            }

            public override string ToString(CssFormatting formatting) {
                StringBuilder sb = new StringBuilder();
                foreach (ICssSpan node in this.SpanArray) {
                    String str = node.ToString(formatting);
                    // The delimiter is matched on its compressed text, so formatting cannot change
                    // how it is recognised.
                    if (node.ValueTypes == CssValueTypes.Delimiter && Array.IndexOf(NoSpaceDelimiters, node.ToString(CssFormatting.Compressed)) >= 0) {
                        sb.Append(str);
                    }
                    else {
                         // A space goes in unless the text already ends in a space or "(". When
                         // whitespace removal is on, no space is added after "," or "/" either.
                         // For example, with RemoveWhiteSpace "a, b" is written as "a,b".
                         if (sb.Length > 0 && sb[sb.Length - 1] != ' ' && sb[sb.Length - 1] != '(' && (!formatting.RemoveWhiteSpace || (sb[sb.Length - 1] != ',' && sb[sb.Length - 1] != '/'))) {
                            sb.Append(' ').Append(str);
                        }
                        else {
                            sb.Append(str);
                        }
                    }
                }
                return sb.ToString();
            }
        }

        #endregion
    }

}
