/*
 * Represents one immutable piece of a parsed CSS selector: a name, id, class, attribute test,
 * pseudo-class or pseudo-element, combinator, or An+B term. A part may carry an argument list of
 * nested selectors, plus its token position packed into a single int. Value equality compares only
 * the text, the kind and the arguments. ToString renders the part back to selector text, passing
 * itself as the containing part when it formats its arguments, so that nested identifiers can
 * decide whether to change case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Css
{
    public struct CssSelectorPart : IEquatable<CssSelectorPart>
    {
        public CssSelectorPart(string value, CssSelectorPartType partType, IEnumerable<CssSelector> argumentList, int tokenOffset, int tokenCount)
        {
            _Value = value;
            _PartType = partType;
            // The arguments are copied into an array, so later changes to the caller's sequence do
            // not affect this part. Null stays null, which is distinct from an empty list both in
            // printing and in equality.
            _ArgumentList = argumentList == null ? null : argumentList.ToArray();

            // Packs the offset into the upper 16 bits and the count into the lower 16 bits. For
            // example, offset 3 and count 2 give 0x00030002. A count above 65535 keeps only its
            // low 16 bits, and so does an offset, because the getter masks it back to 16 bits.
            this._TokenOffsetAndCount = (tokenOffset << 16) | (tokenCount & 0xFFFF);
        }

        private readonly string _Value;
        public string Value
        {
            // A default-constructed part has a null field, which reads as an empty string.
            // Equality and hashing both go through this property, so null and "" compare equal.
            get { return this._Value ?? string.Empty; }
        }

        private readonly CssSelectorPartType _PartType;
        public CssSelectorPartType PartType
        {
            get { return this._PartType; }
        }

        private readonly IReadOnlyList<CssSelector> _ArgumentList;
        public IReadOnlyList<CssSelector> ArgumentList
        {
            get { return this._ArgumentList; }
        }

        private readonly int _TokenOffsetAndCount;

        public int TokenOffset
        {
            get { return unchecked((int)((this._TokenOffsetAndCount >> 16) & 0xFFFF)); }
        }

        public int TokenCount
        {
            get { return unchecked((int)(this._TokenOffsetAndCount & 0xFFFF)); }
        }

        /// <summary>
        /// Token offset and count are ignored, so the same selector text found at different
        /// positions compares equal. Argument lists match when they are the same reference or both
        /// non-null with equal elements in order.
        /// </summary>
        public bool Equals(CssSelectorPart other)
        {
            return this.Value == other.Value
                && this.PartType == other.PartType
                && (ReferenceEquals(this._ArgumentList, other._ArgumentList) || (this._ArgumentList != null && other._ArgumentList != null && this._ArgumentList.SequenceEqual(other._ArgumentList)));
        }

        public override int GetHashCode()
        {
            // Element hashes are combined with XOR, which ignores order. This stays consistent
            // with Equals, because equal lists always produce the same combined value.
            return typeof(CssSelectorPart).GetHashCode()
                ^ (this.Value ?? string.Empty).GetHashCode()
                ^ this.PartType.GetHashCode()
                ^ (this._ArgumentList == null ? 0 : this._ArgumentList.Aggregate(0, (a, b) => a ^ b.GetHashCode()));
        }

        public override bool Equals(object obj)
        {
            return obj is CssSelectorPart && this.Equals((CssSelectorPart)obj);
        }

        public static bool operator ==(CssSelectorPart a, CssSelectorPart b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(CssSelectorPart a, CssSelectorPart b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return this.ToString(CssFormatting.Default);
        }

        public string ToString(CssFormatting formatting, CssSelectorPart containingPart = default(CssSelectorPart))
        {
            switch (this.PartType)
            {
                case CssSelectorPartType.Ident:
                    // Identifiers change case only when case is not preserved and the part sits at
                    // top level (the default containingPart), inside an An+B term, or inside a
                    // pseudo-class that takes a selector list. The && binds tighter than the ||,
                    // so the pseudo-class check requires both conditions.
                    if (!formatting.PreserveSelectorCase && (containingPart.PartType == CssSelectorPartType.PseudoClass && CssSelector.PseudoClassAcceptsSelectorList(containingPart.Value) || containingPart.PartType == CssSelectorPartType.AnB || containingPart.PartType == default(CssSelectorPartType)))
                    {
                        return formatting.HtmlElementCase == CssFormattingCase.Upper
                            ? this.Value.ToUpperInvariant()
                            : this.Value.ToLowerInvariant();
                    }

                    return this.Value;

                case CssSelectorPartType.Empty:
                case CssSelectorPartType.NamespacePrefixed:
                case CssSelectorPartType.Id:
                case CssSelectorPartType.ClassName:
                case CssSelectorPartType.PlaceHolder:
                case CssSelectorPartType.ParentReference:
                case CssSelectorPartType.CombinatorChild:
                case CssSelectorPartType.CombinatorDescendant:
                case CssSelectorPartType.CombinatorNextSibling:
                case CssSelectorPartType.CombinatorFollowingSibling:
                case CssSelectorPartType.CombinatorGridColumn:
                case CssSelectorPartType.String:
                case CssSelectorPartType.Unknown:
                    return this.Value;

                case CssSelectorPartType.AttributeExists:
                    return "[" + this.Value + "]";

                case CssSelectorPartType.AttributeEquality:
                case CssSelectorPartType.AttributeWhitespaceList:
                case CssSelectorPartType.AttributePipeList:
                case CssSelectorPartType.AttributePrefix:
                case CssSelectorPartType.AttributeSuffix:
                case CssSelectorPartType.AttributeContains:
                    // Example: an AttributePrefix part with value "href" prints "[href^=" followed
                    // by the formatted argument list and "]". The attribute part itself becomes
                    // the containing part, which is not one of the kinds the Ident case changes
                    // the case of.
                    return "[" + this.Value + GetAttributeOperator(this.PartType) + CssSelectorList.ToString(this.ArgumentList, formatting, this) + "]";

                case CssSelectorPartType.PseudoClass:
                case CssSelectorPartType.PseudoElement:
                    return (formatting.PreserveSelectorCase ? this.Value : this.Value.ToLowerInvariant())
                        + (this.ArgumentList == null ? string.Empty : "(" + CssSelectorList.ToString(this.ArgumentList, formatting, this) + ")");

                case CssSelectorPartType.AnB:
                    return (formatting.PreserveSelectorCase ? this.Value : this.Value.ToLowerInvariant())
                        + (this.ArgumentList == null ? string.Empty : " of " + CssSelectorList.ToString(this.ArgumentList, formatting, this));

                default:
                    // Part kinds not listed above cannot be printed and raise an exception.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Maps each of the six attribute comparison kinds to its operator text. Null is returned
        /// for other kinds, but ToString calls this only for those six.
        /// </summary>
        private static string GetAttributeOperator(CssSelectorPartType partType)
        {
            switch (partType)
            {
                case CssSelectorPartType.AttributeEquality:
                    return "=";
                case CssSelectorPartType.AttributeWhitespaceList:
                    return "~=";
                case CssSelectorPartType.AttributePipeList:
                    return "|=";
                case CssSelectorPartType.AttributePrefix:
                    return "^=";
                case CssSelectorPartType.AttributeSuffix:
                    return "$=";
                case CssSelectorPartType.AttributeContains:
                    return "*=";
                default:
                    return null;
            }
        }

    }
}
