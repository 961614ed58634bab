/*
 * Supplies the CSS value grammar for the BNF engine. It has two parts: a shared default library
 * whose rules each read one CSS span of given value types and flags, and a builder that turns BNF
 * text into a library that references that default. Each built-in rule wraps a
 * BnfCssSpanExpression. The builder rewrites literals and the PROGID, STRING, URL, NUMBER and
 * IDENT rule references into BnfCssKeywordSpanExpression nodes. Both node kinds compile to LINQ
 * expression trees that call a static read method on the context's reader and, on success, add a
 * BnfCapture holding the span to the context's result. CreateLibraryOrThrow first expands
 * shorthand rules into per-component rules, then runs every rule through RewriteRule, and only
 * then builds the library.
 */
using Skybound.Syntax.Bnf;
using Skybound.Syntax.Css;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Css
{
    /// <summary>
    /// Built-in library of CSS value rules, built once into Default by the protected constructor.
    /// </summary>
    public class CssSpanBnfLibrary : BnfLibrary
    {
        /// <summary>
        /// Shared instance; CreateLibraryOrThrow uses it as the referenced library when the caller
        /// passes none.
        /// </summary>
        public static readonly CssSpanBnfLibrary Default = new CssSpanBnfLibrary();

        /// <summary>
        /// Grammar node that matches one CSS span by calling ReadMethod with fixed value types and
        /// flags. Its capture-count analysis is fixed at construction.
        /// </summary>
        private class BnfCssSpanExpression : BnfCustomExpression, IBnfCustomExpressionAnalysis, IBnfCustomExpressionCompilation, ICssBnfExpression
        {
            private readonly string _UniqueName;
            private readonly CssValueTypes _ValueTypes;
            private readonly CssValueFlags _ValueFlags;
            private readonly string _SampleValue;
            /// <summary>
            /// Returned as is by GetExpressionAnalysis, so the min and max capture counts given to
            /// CreateRule are what the engine sees for the rule.
            /// </summary>
            private readonly BnfExpressionAnalysis _Analysis;
            private readonly System.Reflection.MethodInfo _ReadMethod;

            public BnfCssSpanExpression(string uniqueName, string sampleValue, CssValueTypes types, CssValueFlags valueFlags, System.Reflection.MethodInfo optionalReadMethod, BnfExpressionAnalysis analysis)
            {
                _UniqueName = uniqueName;
                _SampleValue = sampleValue;
                _ValueTypes = types;
                _ValueFlags = valueFlags;
                _Analysis = analysis;
                // A null read method falls back to CssSpan.Read. Any replacement must have the
                // (TokenReader, CssValueTypes, CssValueFlags) to ICssSpan shape and be static,
                // because the compiled call passes no instance.
                _ReadMethod = optionalReadMethod ?? DefaultReadMethod;
            }

            public string UniqueName { get { return _UniqueName; } }
            public CssValueTypes ValueTypes { get { return _ValueTypes; } }
            public CssValueFlags ValueFlags { get { return _ValueFlags; } }
            public string SampleValue { get { return _SampleValue; } }

            public BnfExpressionAnalysis GetExpressionAnalysis()
            {
                return _Analysis;
            }

            /// <summary>
            /// The MethodInfo is taken from a delegate over the method group, so the expression
            /// tree can call CssSpan.Read without looking it up by name.
            /// </summary>
            static readonly System.Reflection.MethodInfo DefaultReadMethod = new Func<TokenReader, CssValueTypes, CssValueFlags, ICssSpan>(CssSpan.Read).Method;

            public System.Reflection.MethodInfo ReadMethod { get { return _ReadMethod; } }

            /// <summary>
            /// Builds a lambda that records the reader's PeekPosition, reads a span, and on a
            /// non-null result adds a capture from that start up to Position and returns true. A
            /// null result falls through to the end label, whose default value is false.
            /// </summary>
            public System.Linq.Expressions.Expression<Func<bool>> GetLinqExpression(IBnfCompilationContext context)
            {
                System.Linq.Expressions.LabelTarget label = System.Linq.Expressions.Expression.Label(typeof(bool));
                System.Linq.Expressions.ParameterExpression startIndexVariable = System.Linq.Expressions.Expression.Parameter(typeof(int));
                System.Linq.Expressions.ParameterExpression resultVariable = System.Linq.Expressions.Expression.Parameter(typeof(ICssSpan));

                // Both variables are scoped to this block, so each run of the compiled lambda has
                // its own start index and result.
                System.Linq.Expressions.Expression<Func<bool>> returnExpression = System.Linq.Expressions.Expression.Lambda<Func<bool>>(System.Linq.Expressions.Expression.Block(
                    new System.Linq.Expressions.ParameterExpression[] { startIndexVariable, resultVariable },
                    System.Linq.Expressions.Expression.Assign(startIndexVariable, System.Linq.Expressions.Expression.Property(context.ReaderParameter, "PeekPosition")),
                    System.Linq.Expressions.Expression.Assign(resultVariable, System.Linq.Expressions.Expression.Call(null, ReadMethod, context.ReaderParameter, System.Linq.Expressions.Expression.Constant(ValueTypes), System.Linq.Expressions.Expression.Constant(ValueFlags))),
                    System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.NotEqual(resultVariable, System.Linq.Expressions.Expression.Constant(null, typeof(ICssSpan))),
                        System.Linq.Expressions.Expression.Block(
                            System.Linq.Expressions.Expression.Call(context.ResultParameter, "AddCapture", Type.EmptyTypes, System.Linq.Expressions.Expression.New(typeof(BnfCapture).GetConstructor(new[] { typeof(string), typeof(object), typeof(int), typeof(int) }),
                                System.Linq.Expressions.Expression.Constant(null, typeof(string)),
                                resultVariable,
                                startIndexVariable,
                                System.Linq.Expressions.Expression.Add(System.Linq.Expressions.Expression.Subtract(System.Linq.Expressions.Expression.Property(context.ReaderParameter, "Position"), startIndexVariable), System.Linq.Expressions.Expression.Constant(1)))),
                            System.Linq.Expressions.Expression.Return(label, System.Linq.Expressions.Expression.Constant(true))
                        )),
                    System.Linq.Expressions.Expression.Label(label, System.Linq.Expressions.Expression.Constant(false))
                    ));

                return returnExpression;
            }

            public override string ToString()
            {
                return "/*" + UniqueName + "*/";
            }
        }

        /// <summary>
        /// Union of value types passed to the read for the "value" rule. FontFamily, LineNames and
        /// None, which other rules here use, are not part of it.
        /// </summary>
        const CssValueTypes AnyDataType = CssValueTypes.Keyword | CssValueTypes.Identifier | CssValueTypes.String | CssValueTypes.Url | CssValueTypes.Delimiter |
            CssValueTypes.Ratio | CssValueTypes.Number | CssValueTypes.Percentage | CssValueTypes.Length | CssValueTypes.Angle | CssValueTypes.Time | CssValueTypes.Frequency |
            CssValueTypes.Resolution | CssValueTypes.Fraction | 
            CssValueTypes.Color | CssValueTypes.Image | CssValueTypes.FilterFunction | CssValueTypes.ShapeFunction | CssValueTypes.TimingFunction | CssValueTypes.TransformFunction |
            CssValueTypes.Unknown;

        /// <summary>
        /// Rule set of the default library. Each CreateRule call gives a rule name, a sample value,
        /// the value types to read, optional flags such as Integer, ZeroOrGreater or OneOrGreater,
        /// and the capture-count range the engine may assume. "value" and "image" may yield any
        /// number of captures and "line-names" at least three, while all others yield exactly one.
        /// "value-list" is the only rule given the Public attribute, and it repeats "value" zero or
        /// more times; "raw" is appended last.
        /// </summary>
        protected CssSpanBnfLibrary() : base(
            new[] {
                CreateRule("value", "0", AnyDataType, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = int.MaxValue }),
                new BnfRule("value-list", new BnfRepeatExpression(0, int.MaxValue, new BnfRuleExpression("value")), new[] { BnfAttribute.Public }),

                CreateRule("color", "#000", CssValueTypes.Color, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("length", "-1.1in", CssValueTypes.Length, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("non-negative-length", "0.1in", CssValueTypes.Length, CssValueFlags.ZeroOrGreater, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("resolution", "1dpi", CssValueTypes.Resolution, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("percentage", "-1%", CssValueTypes.Percentage, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("non-negative-percentage", "0%", CssValueTypes.Percentage, CssValueFlags.ZeroOrGreater, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("angle", "0deg", CssValueTypes.Angle, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("time", "1ms", CssValueTypes.Time, CssValueFlags.ZeroOrGreater, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("fraction-or-length", "1fr", CssValueTypes.Length | CssValueTypes.Fraction, CssValueFlags.ZeroOrGreater, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("url", "url(a)", CssValueTypes.Url, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("string", "\"\"", CssValueTypes.String, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("integer", "-1", CssValueTypes.Number, CssValueFlags.Integer, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("non-negative-integer", "0", CssValueTypes.Number, CssValueFlags.Integer | CssValueFlags.ZeroOrGreater, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("positive-integer", "1", CssValueTypes.Number, CssValueFlags.Integer | CssValueFlags.OneOrGreater, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("number", "-1.1", CssValueTypes.Number, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("non-negative-number", "0.1", CssValueTypes.Number, CssValueFlags.ZeroOrGreater, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("positive-number", "1.1", CssValueTypes.Number, CssValueFlags.OneOrGreater, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("ratio", "3/4", CssValueTypes.Ratio, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("image", "url(a)", CssValueTypes.Image, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = int.MaxValue }),
                CreateRule("identifier", "sample-identifier", CssValueTypes.Identifier, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("font-family", "\"Helvetica\"", CssValueTypes.FontFamily, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("filter-function", "invert()", CssValueTypes.FilterFunction, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("timing-function", "ease-in", CssValueTypes.TimingFunction, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("shape", "rect(0px, 0px, 1px, 1px)", CssValueTypes.ShapeFunction, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("transform-function", "scaleX(1)", CssValueTypes.TransformFunction, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }),
                CreateRule("line-names", "[sample-name]", CssValueTypes.LineNames, new BnfExpressionAnalysis() { MinCaptures = 1 + 1 + 1, MaxCaptures = int.MaxValue }),

                CreateRawRule()
            },
            null
          )
        {
        }

        /// <summary>
        /// Rule with no value flags. Passing null as the read method selects CssSpan.Read, and the
        /// rule gets no attributes.
        /// </summary>
        private static BnfRule CreateRule(string name, string sampleValue, CssValueTypes types, BnfExpressionAnalysis analysis)
        {
            return new BnfRule(name, new BnfCssSpanExpression(name, sampleValue, types, CssValueFlags.None, null, analysis), null);
        }

        /// <summary>
        /// Same as the overload above, but with caller-chosen value flags.
        /// </summary>
        private static BnfRule CreateRule(string name, string sampleValue, CssValueTypes types, CssValueFlags valueFlags, BnfExpressionAnalysis analysis)
        {
            return new BnfRule(name, new BnfCssSpanExpression(name, sampleValue, types, valueFlags, null, analysis), null);
        }

        /// <summary>
        /// The "raw" rule reads with ReadRaw instead of CssSpan.Read, with no value types, an empty
        /// sample value and exactly one capture.
        /// </summary>
        private static BnfRule CreateRawRule()
        {
            return new BnfRule("raw", new BnfCssSpanExpression("raw", string.Empty, CssValueTypes.None, CssValueFlags.None, new Func<TokenReader, CssValueTypes, CssValueFlags, ICssSpan>(ReadRaw).Method, new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 }), null);
        }

        /// <summary>
        /// Consumes every remaining token of the reader and wraps their joined values in a raw
        /// span. The type and flag arguments are ignored; they exist so the method fits the
        /// read-method shape that BnfCssSpanExpression compiles.
        /// </summary>
        public static ICssSpan ReadRaw(TokenReader reader, CssValueTypes dataTypes, CssValueFlags valueFlags)
        {
            return CssSpan.Raw(reader.ReadUntilEnd().JoinTokenValues());
        }

        /// <summary>
        /// Parses BNF rule text, adds generated component rules for shorthands, and rewrites every
        /// rule for CSS. It returns a new library whose referenced library is referencedLibrary, or
        /// Default when none is given. Null or empty text throws ArgumentException.
        /// </summary>
        public static BnfLibrary CreateLibraryOrThrow(string bnfString, BnfLibrary referencedLibrary = null)
        {
            if (string.IsNullOrEmpty(bnfString))
                throw new ArgumentException("bnfString");

            referencedLibrary = referencedLibrary ?? Default;

            // ToList gives a mutable list, because the shorthand pass inserts rules into it.
            var rules = ParseError.ParseOrThrow<BnfRule[]>(BnfParser.ParseRuleList, SyntaxLexer.CreateReader(bnfString)).ToList();
            // ToDictionary throws if two parsed rules share a name. The dictionary holds only the
            // parsed rules, so rules generated below are never found through it.
            var ruleDictionary = rules.ToDictionary(rule => rule.Name);

            // Special hack to auto-generate component values for shorthand properties
            for (int i = 0; i < rules.Count; i++)
            {
                if (rules[i].Attributes.Any(attr => attr.Name == "shorthand"))
                {
                    string shortHandRuleName = rules[i].Name;
                    // A shorthand marked "layered" gives its generated rules the "layered"
                    // attribute as well as Public and subprop.
                    bool isLayered = rules[i].Attributes.Any(attr => attr.Name == "layered");
                    BnfAttribute[] subRuleAttributes = isLayered ? new[] { BnfAttribute.Public, new BnfAttribute("subprop", null), new BnfAttribute("layered", null) } : new[] { BnfAttribute.Public, new BnfAttribute("subprop", null) };
                    // Walks the shorthand's expression tree for named sub-expressions. The
                    // resolver maps a rule name to the parsed rule, or to null when no parsed rule
                    // has that name. Each name found yields a rule called "<shorthand>:<name>".
                    foreach (var expression in BnfExpressionEnumerator.EnumerateExpressions(rules[i], name => ruleDictionary.ContainsKey(name) ? ruleDictionary[name] : null).OfType<BnfNameExpression>())
                    {
                        // A name whose expression is only a reference to the rule of that same
                        // name is skipped, so no component rule is generated for it.
                        if (expression.Expression is BnfRuleExpression && (expression.Expression as BnfRuleExpression).RuleName == expression.Name) continue;

                        // When a parsed rule shares the component's name, its init, default, dir
                        // and default-unit attributes are appended after the generated ones. Its
                        // other attributes are not copied.
                        BnfRule specifiedRuleFromCss = ruleDictionary.TryGetValue(expression.Name, out var o) ? o : null;
                        BnfAttribute[] effectiveRuleAttributes = specifiedRuleFromCss != null ? subRuleAttributes.Concat(specifiedRuleFromCss.Attributes.Where(a => a.Name == "init" || a.Name == "default" || a.Name == "dir" || a.Name == "default-unit")).ToArray() : subRuleAttributes;

                        // For layered shorthands, the component is made optional (zero or one) and
                        // wrapped by BnfExpression.CreateCommaDelimited.
                        var ruleExpression = isLayered ? BnfExpression.CreateCommaDelimited(new BnfRepeatExpression(0, 1, expression.Expression)) : expression.Expression;
                        // Insert places the new rule at i, and the post-increment keeps i on the
                        // shorthand rule. Generated rules therefore land before it and are never
                        // scanned as shorthands. A shorthand at index 2 with two components ends
                        // up at index 4, and the loop resumes at 5.
                        rules.Insert(i++, new BnfRule(shortHandRuleName + ":" + expression.Name, ruleExpression, effectiveRuleAttributes));
                    }
                }
            }

            // Rewriting runs after expansion, so generated component rules are rewritten too.
            for (int i = 0; i < rules.Count; i++)
            {
                rules[i] = RewriteRule(rules[i]);
            }

            return new BnfLibrary(rules.ToArray(), new[] { referencedLibrary });
        }

        /// <summary>
        /// Literals are read as Keyword unless the rule has a value-type attribute whose joined
        /// token values are "font-family", which switches them to FontFamily. Returns null for null
        /// and the same rule when the expression comes back unchanged. Otherwise it returns a new
        /// rule that keeps the name, attributes, tokens and errors.
        /// </summary>
        public static BnfRule RewriteRule(BnfRule rule)
        {
            if (rule == null)
                return null;

            var dataType = rule.Attributes.Any(attr => attr.Name == "value-type" && attr.Value.JoinTokenValues() == "font-family") ? CssValueTypes.FontFamily : CssValueTypes.Keyword;
            var newExpression = RewriteExpression(rule.Expression, dataType);
            return rule.Expression == newExpression ? rule : new BnfRule(rule.Name, newExpression, rule.Attributes, rule.Tokens, rule.Errors);
        }

        /// <summary>
        /// Returns null for a null expression. Otherwise it runs a new RewriteRuleVisitor with the
        /// given literal type over the expression.
        /// </summary>
        public static BnfExpression RewriteExpression(BnfExpression expression, CssValueTypes literalValueType)
        {
            if (expression == null)
                return null;

            var visitor = new RewriteRuleVisitor(literalValueType);
            return visitor.Visit(expression);
        }

        /// <summary>
        /// Rebuilds an expression tree, replacing literals and the PROGID, STRING, URL, NUMBER and
        /// IDENT rule references with BnfCssKeywordSpanExpression nodes. A parent node is copied
        /// only when one of its children changed.
        /// </summary>
        class RewriteRuleVisitor : BnfExpressionVisitor<BnfExpression>
        {
            /// <summary>
            /// Value type given to non-delimiter literals. It also decides whether STRING and IDENT
            /// become FontFamily reads.
            /// </summary>
            private readonly CssValueTypes LiteralValueType;

            public RewriteRuleVisitor(CssValueTypes literalValueType)
            {
                this.LiteralValueType = literalValueType;
            }

            protected override BnfExpression VisitSequence(BnfSequenceExpression sequenceExpression)
            {
                // In a one-of choice with at least two literal alternatives, each run of adjacent
                // literals of the literal type becomes one keyword node that tests all of them
                // against a single read.
                if (sequenceExpression.SequenceOperator == BnfSequenceOperator.OneOf)
                {
                    if (sequenceExpression.Expressions.Count(e => e is BnfLiteralExpression) > 1)
                    {
                        List<BnfExpression> newExpressions = new List<BnfExpression>();
                        List<string> pendingLiterals = new List<string>();

                        // Turns the gathered literals into one keyword node, keeping their order,
                        // and empties the list for the next run.
                        Action processPending = () =>
                        {
                            if (pendingLiterals.Count > 0)
                            {
                                newExpressions.Add(new BnfCssKeywordSpanExpression(pendingLiterals.ToArray(), this.LiteralValueType));
                                pendingLiterals.Clear();
                            }
                        };

                        foreach (var expression in sequenceExpression.Expressions)
                        {
                            // Delimiter literals such as "," fail the type test and go through
                            // Visit on their own. For a | b | , | c this yields one node for a and
                            // b, a delimiter node for ",", and a node for c.
                            if (expression is BnfLiteralExpression literalExpression && GetValueTypesForLiteral(literalExpression) == LiteralValueType)
                            {
                                // Consecutive literals of the same type are coalesced into a single operator for performance reasons.
                                pendingLiterals.Add(literalExpression.Literal);
                            }
                            else
                            {
                                // Finish any pending literals, and add the non-literal expression
                                processPending();
                                newExpressions.Add(Visit(expression));
                            }
                        }

                        // Finish any pending literals
                        processPending();

                        // When every alternative was a coalesced literal, as in a | b | c, the
                        // single keyword node replaces the whole choice.
                        if (newExpressions.Count == 1)
                            return newExpressions[0];

                        // The coalescing path always builds a new node, since its literals were
                        // replaced.
                        return new BnfSequenceExpression(sequenceExpression.SequenceOperator, newExpressions);
                    }
                }

                // Other sequences, and choices with at most one literal, are visited child by
                // child. The original node is kept when every visited child compares equal to the
                // original child.
                var e = sequenceExpression.Expressions.Select(Visit).ToArray();
                if (e.SequenceEqual(sequenceExpression.Expressions))
                    return sequenceExpression;

                return new BnfSequenceExpression(sequenceExpression.SequenceOperator, e);
            }

            protected override BnfExpression VisitLookAhead(BnfLookAheadExpression lookAheadExpression)
            {
                var e = Visit(lookAheadExpression.Expression);
                // The node is reused when its child is unchanged, so untouched subtrees keep their
                // identity and RewriteRule can return the original rule.
                if (e == lookAheadExpression.Expression)
                    return lookAheadExpression;

                return new BnfLookAheadExpression(lookAheadExpression.LookAheadOperator, e);
            }

            protected override BnfExpression VisitRepeat(BnfRepeatExpression repeatExpression)
            {
                // Keeps the same minimum and maximum, and rebuilds only if the child changed.
                var e = Visit(repeatExpression.Expression);
                if (e == repeatExpression.Expression)
                    return repeatExpression;

                return new BnfRepeatExpression(repeatExpression.Minimum, repeatExpression.Maximum, e);
            }

            protected override BnfExpression VisitName(BnfNameExpression nameExpression)
            {
                // Keeps the capture name on a rebuilt node.
                var e = Visit(nameExpression.Expression);
                if (e == nameExpression.Expression)
                    return nameExpression;

                return new BnfNameExpression(nameExpression.Name, e);
            }

            protected override BnfExpression VisitLiteral(BnfLiteralExpression literalExpression)
            {
                // Every literal, even one outside a choice, becomes a single-keyword node. Any
                // rule containing a literal therefore comes back as a new rule.
                return new BnfCssKeywordSpanExpression(new[] { literalExpression.Literal }, GetValueTypesForLiteral(literalExpression));
            }

            CssValueTypes GetValueTypesForLiteral(BnfLiteralExpression literalExpression)
            {
                var value = literalExpression.Literal;
                // ",", "/", ")" and any literal ending in "(", for example "rgb(", are Delimiter;
                // all others take LiteralValueType. The first two tests short-circuit before the
                // last character is read.
                var valueTypes = value == "," || value == "/" || value[value.Length - 1] == '(' || value == ")" ? CssValueTypes.Delimiter : LiteralValueType;
                return valueTypes;
            }

            protected override BnfExpression VisitRule(BnfRuleExpression ruleExpression)
            {
                // These five rule names stand for token classes. Each becomes a keyword node with
                // no keywords, which accepts any span read for its value type. Other rule
                // references are returned unchanged.
                if (ruleExpression.RuleName == "PROGID")
                {
                    return new BnfCssKeywordSpanExpression(null, CssValueTypes.FilterFunction);
                }
                else if (ruleExpression.RuleName == "STRING")
                {
                    // Hack for font-family that allows unquoted identifiers
                    return new BnfCssKeywordSpanExpression(null, this.LiteralValueType == CssValueTypes.FontFamily ? CssValueTypes.FontFamily : CssValueTypes.String);
                }
                else if (ruleExpression.RuleName == "URL")
                {
                    return new BnfCssKeywordSpanExpression(null, CssValueTypes.Url);
                }
                else if (ruleExpression.RuleName == "NUMBER")
                {
                    return new BnfCssKeywordSpanExpression(null, CssValueTypes.Number);
                }
                else if (ruleExpression.RuleName == "IDENT")
                {
                    // As with STRING, identifiers inside a font-family rule are read as
                    // FontFamily.
                    return new BnfCssKeywordSpanExpression(null, this.LiteralValueType == CssValueTypes.FontFamily ? CssValueTypes.FontFamily : CssValueTypes.Identifier);
                }

                return ruleExpression;
            }

            protected override BnfExpression VisitCustom(BnfCustomExpression customExpression)
            {
                // Custom nodes are returned untouched and are not descended into.
                return customExpression;
            }
        }

        /// <summary>
        /// Grammar node that reads one span of the given value types. When keywords are set, it
        /// accepts the span only if its compressed text matches one of them case-insensitively;
        /// with no keywords, any span of those types matches. It also provides an initial value and
        /// its keyword list to the CSS layer.
        /// </summary>
        class BnfCssKeywordSpanExpression : BnfCustomExpression, IBnfCustomExpressionAnalysis, IBnfCustomExpressionCompilation, ICssInitialValueExpression, ICssKeywordExpression
        {
            private readonly string[] _Keywords;
            private readonly CssValueTypes _ValueTypes;

            public BnfCssKeywordSpanExpression(string[] toStringMatches, CssValueTypes valueTypes)
            {
                // Null keywords become an empty array, which means any span of these types is
                // accepted.
                _Keywords = toStringMatches ?? EmptyArray<string>.Instance;
                _ValueTypes = valueTypes;
            }

            public string[] ToStringMatches { get { return _Keywords; } }
            public CssValueTypes ValueTypes { get { return _ValueTypes; } }

            public BnfExpressionAnalysis GetExpressionAnalysis()
            {
                // A new analysis on each call, always exactly one capture.
                return new BnfExpressionAnalysis() { MinCaptures = 1, MaxCaptures = 1 };
            }

            static readonly System.Reflection.MethodInfo DefaultReadMethod = new Func<TokenReader, CssValueTypes, CssValueFlags, ICssSpan>(CssSpan.Read).Method;
            
            /// <summary>
            /// Resolves the static string.Equals(string, string, StringComparison) overload, so the
            /// compiled test can compare with OrdinalIgnoreCase.
            /// </summary>
            static readonly System.Reflection.MethodInfo StringEqualsMethod = typeof(string).GetMethod("Equals", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, System.Reflection.CallingConventions.Standard, new[] { typeof(string), typeof(string), typeof(StringComparison) }, null);

            /// <summary>
            /// Builds a lambda that saves Position and reads a span with no flags. On a keyword
            /// match, or for any non-null span when there are no keywords, it adds a capture using
            /// the span's own TokenOffset and TokenCount and returns true. On a keyword mismatch,
            /// Position is set back to the saved start before false is returned.
            /// </summary>
            public System.Linq.Expressions.Expression<Func<bool>> GetLinqExpression(IBnfCompilationContext context)
            {
                System.Linq.Expressions.LabelTarget label = System.Linq.Expressions.Expression.Label(typeof(bool));
                System.Linq.Expressions.ParameterExpression startIndexVariable = System.Linq.Expressions.Expression.Parameter(typeof(int));
                System.Linq.Expressions.ParameterExpression resultVariable = System.Linq.Expressions.Expression.Parameter(typeof(ICssSpan));
                // These two variables are declared only in the inner keyword block, so they exist
                // only when keywords are present.
                System.Linq.Expressions.ParameterExpression returnValueToString = System.Linq.Expressions.Expression.Parameter(typeof(string));
                System.Linq.Expressions.ParameterExpression returnValueToStringUnprefixed = System.Linq.Expressions.Expression.Parameter(typeof(string));

                // context.ResultParameter.AddCapture(new BnfCapture(null, resultVariable, resultVariable.TokenOffset, resultVariable.TokenCount));
                var addCaptureExpression = System.Linq.Expressions.Expression.Call(context.ResultParameter, "AddCapture", Type.EmptyTypes, System.Linq.Expressions.Expression.New(typeof(BnfCapture).GetConstructor(new[] { typeof(string), typeof(object), typeof(int), typeof(int) }),
                    System.Linq.Expressions.Expression.Constant(null, typeof(string)),
                    resultVariable,
                    System.Linq.Expressions.Expression.Property(resultVariable, "TokenOffset"),
                    System.Linq.Expressions.Expression.Property(resultVariable, "TokenCount")));

                // Shared by both success paths, so the capture-then-return order is built once.
                var addCaptureAndReturn = System.Linq.Expressions.Expression.Block(
                    addCaptureExpression,
                    // return true;
                    System.Linq.Expressions.Expression.Return(label, System.Linq.Expressions.Expression.Constant(true))
                    );

                // The no-keyword check happens while building the tree. It skips the string tests,
                // and it is needed because Aggregate without a seed throws on an empty sequence. A
                // keyword starting with "-" is compared with the full compressed text, and every
                // other keyword with the result of CssSpan.UnprefixIdentifier. The tests are
                // joined with OrElse, so the first match stops the chain.
                System.Linq.Expressions.Expression<Func<bool>> returnExpression = System.Linq.Expressions.Expression.Lambda<Func<bool>>(System.Linq.Expressions.Expression.Block(
                    new System.Linq.Expressions.ParameterExpression[] { startIndexVariable, resultVariable },
                    // startIndexVariable = context.ReaderParameter.Position
                    System.Linq.Expressions.Expression.Assign(startIndexVariable, System.Linq.Expressions.Expression.Property(context.ReaderParameter, "Position")),

                    // resultVariable = DefaultReadMethod(context.ReaderParameter, ValueTypes, CssValueFlags.None)
                    System.Linq.Expressions.Expression.Assign(resultVariable, System.Linq.Expressions.Expression.Call(null, DefaultReadMethod, context.ReaderParameter, System.Linq.Expressions.Expression.Constant(ValueTypes), System.Linq.Expressions.Expression.Constant(CssValueFlags.None))),

                        // if (resultVariable != null)
                        System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.NotEqual(resultVariable, System.Linq.Expressions.Expression.Constant(null, typeof(ICssSpan))),
                            ToStringMatches.Length == 0
                            ? (System.Linq.Expressions.Expression)addCaptureAndReturn
                            : System.Linq.Expressions.Expression.Block(
                                new System.Linq.Expressions.ParameterExpression[] { returnValueToString, returnValueToStringUnprefixed },
                                
                                    System.Linq.Expressions.Expression.Assign(returnValueToString, System.Linq.Expressions.Expression.Call(resultVariable, typeof(ICssSpan).GetMethod("ToString", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(CssFormatting) }, null), System.Linq.Expressions.Expression.Field(null, typeof(CssFormatting), "Compressed"))),
                                    System.Linq.Expressions.Expression.Assign(returnValueToStringUnprefixed, System.Linq.Expressions.Expression.Call(new Func<string, string>(CssSpan.UnprefixIdentifier).Method, returnValueToString)),
                                System.Linq.Expressions.Expression.IfThenElse(
                                    ToStringMatches.Select(keyword => System.Linq.Expressions.Expression.Call(StringEqualsMethod,
                                        keyword.StartsWith("-") ? returnValueToString : returnValueToStringUnprefixed,
                                        System.Linq.Expressions.Expression.Constant(keyword), System.Linq.Expressions.Expression.Constant(StringComparison.OrdinalIgnoreCase))).Aggregate<System.Linq.Expressions.Expression>((a, b) => System.Linq.Expressions.Expression.OrElse(a, b)),

                                    addCaptureAndReturn,

                                    System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(context.ReaderParameter, "Position"), startIndexVariable)
                                    ))),
                    // return false; end:
                    System.Linq.Expressions.Expression.Label(label, System.Linq.Expressions.Expression.Constant(false))
                    ));

                return returnExpression;
            }

            public override string ToString()
            {
                string s = string.Join(" | ", ToStringMatches.Select(CssSpan.QuoteString));
                if (s.Length == 0)
                    s = ValueTypes.ToString();
                return "[/* " + s + " */]";
            }

            public CssSpanSequence InitialValueSequence
            {
                get
                {
                    // Computed on first access and then cached in _InitialValueSequence.
                    return _InitialValueSequence ?? (_InitialValueSequence = GetInitialValueSequence());
                }
            }

            private CssSpanSequence GetInitialValueSequence()
            {
                // The first keyword, parsed with the node's value types, is the initial value;
                // keywords auto and none give auto.
                if (ToStringMatches.Length > 0)
                {
                    return CssSpan.ToSequence(CssSpan.Parse(ToStringMatches[0], ValueTypes, CssValueFlags.None));
                }
                else
                {
                    // Without keywords, a fixed placeholder is parsed for String, Url, FontFamily
                    // and Identifier. Any other value, including combined types, gives an empty
                    // sequence, since the switch matches exact values only.
                    switch (ValueTypes)
                    {
                        case CssValueTypes.String:
                            return CssSpan.ToSequence(CssSpan.Parse("\"\"", ValueTypes, CssValueFlags.None));
                        case CssValueTypes.Url:
                            return CssSpan.ToSequence(CssSpan.Parse("url()", ValueTypes, CssValueFlags.None));
                        case CssValueTypes.FontFamily:
                            return CssSpan.ToSequence(CssSpan.Parse("sans-serif", ValueTypes, CssValueFlags.None));
                        case CssValueTypes.Identifier:
                            return CssSpan.ToSequence(CssSpan.Parse("ident", ValueTypes, CssValueFlags.None));
                        default:
                            return CssSpanSequence.Empty;
                    }
                }
            }

            /// <summary>
            /// Exposes the same array as ToStringMatches through ICssKeywordExpression.
            /// </summary>
            IReadOnlyList<string> ICssKeywordExpression.Keywords { get { return _Keywords; } }
            private CssSpanSequence _InitialValueSequence;
        }
    }
}
