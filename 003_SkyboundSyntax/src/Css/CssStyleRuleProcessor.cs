/*
 * Rewrites style rules for the preview serializer so that rules depending on link or interaction
 * state can be applied on demand. When a rule's selectors contain an href attribute test or one of
 * :hover, :active, :focus, :visited or :link, Process replaces the rule. The new selector list
 * keeps the ordinary selectors, adds attribute-based copies of the state selectors, and appends a
 * marker selector carrying the original selector text. GetOriginalSelectorList recognises that
 * trailing marker in a token list and recovers the original selectors. Every node, changed or not,
 * then goes through the clearfix style-rule processor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Css
{
    public class CssStyleRuleProcessor : ICssSerializerNodeProcessor
    {
        /// <summary>
        /// Shared single instance; the constructor is private.
        /// </summary>
        public static CssStyleRuleProcessor Instance = new CssStyleRuleProcessor();

        private CssStyleRuleProcessor() { }

        public ICssSerializerNode Process(ICssSerializerNode node, CssSerializerMode mode)
        {
            // Only Preview mode rewrites anything. Other modes, rules with invalid selector lists,
            // and nodes not annotated with a style rule pass straight to the clearfix step.
            if (mode == CssSerializerMode.Preview)
            {
                CssStyleRule rule = node.NodeAnnotation as CssStyleRule;
                if (rule != null && rule.IsSelectorListValid())
                {
                    //  Check if we're dealing with a selector that changes appearance based on whether it's clicked (like :hover).
                    bool changesAppearanceWhenClicked = rule.SelectorList.Selectors.SelectMany(s => s.Parts).Any(p => IsHrefAttributeClass(p) || IsStatePseudoClass(p));
                    // A selector with :hover but neither :visited nor :link appears twice, once
                    // unchanged and once rewritten. For example, a:hover, b yields a:hover, b, a
                    // rewritten copy of a:hover, and the marker selector.
                    if (changesAppearanceWhenClicked)
                    {
                        //  Create a substitute style rule and node.
                        CssSelectorList substituteSelectors = new CssSelectorList(rule.SelectorList.Selectors
                            //  Keep the selectors without :visited or :link unchanged.
                            .Where(selector => !selector.Parts.Any(IsVisitedOrLinkPseudoClass))
                            //  For changed states, rename the state pseudo classes and href attribute classes.
                            .Concat(
                                rule.SelectorList.Selectors
                                    .Where(selector => selector.Parts.Any(p => IsHrefAttributeClass(p) || IsStatePseudoClass(p)))
                                    .Select(selector => new CssSelector(selector.Parts.Select(part =>
                                    {
                                        // Each part of a stateful selector is mapped on its own.
                                        // An href attribute test keeps its type and arguments but
                                        // targets the shadow-href attribute name, and :link
                                        // becomes a plain href existence test. The other state
                                        // pseudo-classes become a whitespace-list match on the
                                        // state-overrides attribute against the quoted
                                        // pseudo-class text, and all other parts are kept.
                                        if (IsHrefAttributeClass(part))
                                        {
                                            return new CssSelectorPart("stylizer-shadow-href", part.PartType, part.ArgumentList, part.TokenOffset, part.TokenCount);
                                        }
                                        else if (IsStatePseudoClass(part))
                                        {
                                            if (part.Value == ":link")
                                                return new CssSelectorPart("href", CssSelectorPartType.AttributeExists, null, part.TokenOffset, part.TokenCount);
                                            else
                                                return new CssSelectorPart("stylizer-state-overrides", CssSelectorPartType.AttributeWhitespaceList, CssSelectorList.Read(SyntaxLexer.CreateReader("\"" + part.Value + '"')).Selectors, part.TokenOffset, part.TokenCount);
                                        }
                                        else
                                        {
                                            return part;
                                        }
                                    }).ToArray()))
                            )
                            //  Append the original selector.
                            .Concat(new[]
                            {
                                new CssSelector(new[]
                                {
                                    new CssSelectorPart("stylizer-original", CssSelectorPartType.AttributeEquality, new[]
                                    {
                                        new CssSelector(new [] { new CssSelectorPart(CssSpan.QuoteString(rule.SelectorList.ToString()), CssSelectorPartType.String, null, 0, 0) })
                                    }, 0, 0)
                                })
                            })
                            .ToArray()
                        );

                        // The substitute rule keeps the rule's flags and the node's child nodes,
                        // so only the selector list differs.
                        var substituteRule = new CssStyleRule(substituteSelectors, rule.Flags, null, null);
                        node = CssSerializerNode.Create(substituteRule, node.ChildNodes);
                    }
                }
            }

            return CssClearfixProcessor.StyleRule.Process(node, mode);
        }

        /// <summary>
        /// Checks if the specified CSS selector part is the href attribute
        /// from our HTML DOM.
        /// </summary>
        /// <param name="p">The CSS selector part.</param>
        private static bool IsHrefAttributeClass(CssSelectorPart p)
        {
            // Relies on the enum declaring every attribute-matching kind between AttributeExists
            // and AttributePrefix; the attribute name is compared case-insensitively.
            return p.PartType >= CssSelectorPartType.AttributeExists && p.PartType <= CssSelectorPartType.AttributePrefix &&
                string.Equals(p.Value, "href", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks if the specified CSS selector part is one of the
        /// state pseudo-classes.
        /// </summary>
        /// <param name="p">The CSS selector part.</param>
        private static bool IsStatePseudoClass(CssSelectorPart p)
        {
            // Pseudo-class names are compared exactly, including case and the leading colon.
            return p.PartType == CssSelectorPartType.PseudoClass &&
                (p.Value == ":hover" || p.Value == ":active" || p.Value == ":focus" || p.Value == ":visited" || p.Value == ":link");
        }

        /// <summary>
        /// Checks if the specified CSS selector part is the :visted or
        /// :link pseudo-class, which appear with the href class.
        /// </summary>
        /// <param name="p">The CSS selector part.</param>
        private static bool IsVisitedOrLinkPseudoClass(CssSelectorPart p)
        {
            return p.PartType == CssSelectorPartType.PseudoClass && (p.Value == ":visited" || p.Value == ":link");
        }

        /// <summary>
        /// Undoes the marker added by Process. When the token list does not start with an
        /// at-keyword and ends with the marker selector, the original selector text is unquoted and
        /// lexed again; any other list is returned unchanged.
        /// </summary>
        public static IReadOnlyList<Token> GetOriginalSelectorList(IReadOnlyList<Token> tokens)
        {
            if (tokens == null)
                throw new ArgumentNullException("tokens");

            if (tokens.FirstOrDefault().Class != SyntaxTokenClass.AtKeyword)
            {
                int stylizerOriginalTokenIndex = -1;
                for (int i = 0; i < tokens.Count; i++)
                {
                    if (tokens[i].Value == "stylizer-original")
                    {
                        stylizerOriginalTokenIndex = i;
                        break;
                    }
                }

                // The first occurrence of the marker name must sit exactly four tokens from the
                // end. It must be preceded by a comma, whitespace and [ and followed by =, a
                // string and ], as in a, [NAME="a:hover"]. Requiring an index of 3 or more keeps
                // every neighbour lookup inside the list.
                if (stylizerOriginalTokenIndex >= 3 && stylizerOriginalTokenIndex == tokens.Count - 4)
                {
                    if (tokens[stylizerOriginalTokenIndex - 3].Value == ","
                        && tokens[stylizerOriginalTokenIndex - 2].Class == TokenClass.WhiteSpace
                        && tokens[stylizerOriginalTokenIndex - 1].Value == "["
                        && tokens[stylizerOriginalTokenIndex + 1].Value == "="
                        && tokens[stylizerOriginalTokenIndex + 2].Class == SyntaxTokenClass.String
                        && tokens[stylizerOriginalTokenIndex + 3].Value == "]")
                    {
                        return SyntaxLexer.Enumerate(CssSpan.UnquoteString(tokens[stylizerOriginalTokenIndex + 2].Value)).ToList();
                    }
                }
            }

            return tokens;
        }
    }
}
