/*
 * Turns a token stream into BNF grammar rules by recursive descent, logging problems to a
 * caller-supplied error collection and recovering instead of throwing. ParseRuleList calls
 * ParseRule repeatedly, and ParseRule reads a name, a colon, an expression and trailing
 * attributes. ParseExpression descends one level per operator, from ^ (loosest) through |, || and
 * && to plain juxtaposition, and reaches ParseTerm for groups, rule references, literals, capture
 * names, look-ahead markers and repeat suffixes. The TokenReader's position is the only shared
 * state: each function consumes what it recognises and the next one continues from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Skybound.Syntax.Bnf
{
    public static class BnfParser
    {
        /// <summary>
        /// Parses a list of rules terminated by semicolons.
        /// </summary>
        /// <param name="reader">The token reader.</param>
        /// <param name="errorLog">A collection to log the errors to.</param>
        /// <returns>A sequence of BNF rules.</returns>
        public static BnfRule[] ParseRuleList(TokenReader reader, ICollection<ParseError> errorLog)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            if (errorLog == null)
                throw new ArgumentNullException("errorLog");

            var list = new List<BnfRule>();

            // Tracks where the last rule ended, so the loop stops when ParseRule returns a rule
            // without advancing the reader; otherwise the loop would repeat forever.
            int previousPosition = reader.Position;
            for (BnfRule rule = ParseRule(reader, errorLog);
                rule != null && reader.Position > previousPosition;
                rule = ParseRule(reader, errorLog))
            {
                list.Add(rule);
                previousPosition = reader.Position;

                // A missing semicolon after the final rule is accepted when input ends right
                // there.
                Token semicolon = reader.Read(";");
                if (reader.EndOfStream)
                    break;

                if (!semicolon)
                {
                    //  Try to recover from this error
                    ParseErrors.Expected.AddTo(errorLog, reader, ";", reader.PeekPosition, 1);
                    // Recovery skips to the next semicolon and consumes it; if no semicolon is
                    // found, parsing stops and returns the rules gathered so far.
                    reader.ReadUntil(";");
                    if (!reader.Read(";"))
                        break;
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Parses a context-free grammar rule.
        /// </summary>
        /// <param name="reader">The token reader.</param>
        /// <param name="errorLog">A collection to log errors to.</param>
        /// <returns>A BNF rule.</returns>
        public static BnfRule ParseRule(TokenReader reader, ICollection<ParseError> errorLog)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            if (errorLog == null)
                throw new ArgumentNullException("errorLog");

            //  Read the start of the definition
            int offset = reader.PeekPosition;
            // A rule name is either an identifier or a quoted string. When neither is present, the
            // error is logged and tokens are skipped until an identifier is next; null is returned
            // if the input runs out first.
            if (!reader.Read(SyntaxTokenClass.Ident) && !reader.Read(SyntaxTokenClass.String))
            {
                ParseErrors.Expected.AddTo(errorLog, reader, "rule name identifier", 0, 1);
                while (!reader.Peek(SyntaxTokenClass.Ident) && reader.Read());
                if (reader.EndOfStream)
                    return null;
            }

            //  Read the rule name
            List<BnfAttribute> attributes = null;
            string name = null;
            // Identifier names are public by default and get a public attribute with no argument;
            // string names are unescaped and start with no attributes.
            if (reader.Current.Class == SyntaxTokenClass.Ident)
            {
                name = reader.Current.Value;
                attributes = new List<BnfAttribute>() { new BnfAttribute("public", EmptyArray<Token>.Instance) };
            }
            else
            {
                name = UnescapeString(reader.Current.Value);
            }

            //  Read the rule value
            if (!reader.Read(":"))
            {
                // Parsing continues without the colon, so input like name expr still yields a
                // rule, plus one logged error.
                ParseErrors.Expected.AddTo(errorLog, reader, ":", reader.Position, 1);
            }

            //  Parse the expression
            BnfExpression expression = ParseExpression(reader, errorLog);
            if (expression == null)
            {
                ParseErrors.Expected.AddTo(errorLog, reader, "expression", reader.Position, 1);
            }

            //  Parse attributes
            while (true)
            {
                // Attributes follow the expression until ParseAttr returns null; for identifier
                // names they are appended after the default public attribute.
                BnfAttribute attr = ParseAttr(reader, errorLog);
                if (attr == null)
                    break;
                // The list is created lazily, so a string-named rule without attributes passes
                // null to BnfRule. The rule then receives the source tokens from the name's peek
                // position up to the current position, and a copy of every error in the log,
                // including errors logged before this rule.
                if (attributes == null)
                    attributes = new List<BnfAttribute>() { attr };
                else
                    attributes.Add(attr);
            }

            //  Build the rule
            return new BnfRule(name, expression, attributes, reader.ToArray(offset, reader.Position - offset), errorLog.ToList());
        }

        /// <summary>
        /// Parses a BNF expression.
        /// </summary>
        /// <param name="tokenReader">The token reader.</param>
        /// <param name="errorLog">A collection for recording errors that occur while parsing.</param>
        /// <returns>A BNF expression.</returns>
        public static BnfExpression ParseExpression(TokenReader tokenReader, ICollection<ParseError> errorLog)
        {
            if (tokenReader == null)
                throw new ArgumentNullException("tokenReader");
            if (errorLog == null)
                throw new ArgumentNullException("errorLog");

            // Entry point of the precedence chain, so a b | c ^ d parses as
            // LongestOneOf[OneOf[Then[a, b], c], d].
            return ParseSequenceExpr(tokenReader, BnfSequenceOperator.LongestOneOf, "^", ParseOneOfExpr, errorLog);
        }

        private static BnfExpression ParseOneOfExpr(TokenReader reader, ICollection<ParseError> errorLog)
        {
            return ParseSequenceExpr(reader, BnfSequenceOperator.OneOf, "|", ParseOrMoreOfExpr, errorLog);
        }

        private static BnfExpression ParseOrMoreOfExpr(TokenReader reader, ICollection<ParseError> errorLog)
        {
            return ParseSequenceExpr(reader, BnfSequenceOperator.OneOrMoreOf, "||", ParseAllOfExpr, errorLog);
        }

        private static BnfExpression ParseAllOfExpr(TokenReader reader, ICollection<ParseError> errorLog)
        {
            return ParseSequenceExpr(reader, BnfSequenceOperator.AllOf, "&&", ParseThenExpr, errorLog);
        }

        /// <summary>
        /// Parses one operand with the next tighter level, then keeps parsing operands while the
        /// delimiter follows. A single operand is returned as is, so no one-element sequences
        /// appear; a | b | c gives one flat OneOf[a, b, c], not a nested pair.
        /// </summary>
        private static BnfExpression ParseSequenceExpr(TokenReader reader, BnfSequenceOperator sequenceOperator, string delimiter, Func<TokenReader, ICollection<ParseError>, BnfExpression> parseInner, ICollection<ParseError> errorLog)
        {
            int offset = reader.PeekPosition;
            var first = parseInner(reader, errorLog);
            if (first == null)
                return null;
            if (!reader.Peek(delimiter))
                return first;

            var list = new List<BnfExpression>() { first };
            while (reader.Read(delimiter))
            {
                var next = parseInner(reader, errorLog);
                if (next != null)
                {
                    list.Add(next);
                }
                else
                {
                    // A delimiter with no operand after it is logged, and one token is skipped
                    // before the loop looks for the next delimiter.
                    ParseErrors.Expected.AddTo(errorLog, reader, "expression", reader.Position, 1);
                    reader.Read();
                }
            }

            return new BnfSequenceExpression(sequenceOperator, list);
        }

        /// <summary>
        /// Juxtaposed terms form a Then sequence, collected until ParseTerm returns null or input
        /// ends; a lone term is returned unwrapped.
        /// </summary>
        private static BnfExpression ParseThenExpr(TokenReader reader, ICollection<ParseError> errorLog)
        {
            int offset = reader.PeekPosition;
            var first = ParseTerm(reader, errorLog);
            if (first == null)
                return null;

            var list = new List<BnfExpression>() { first };

            while (!reader.EndOfStream)
            {
                var next = ParseTerm(reader, errorLog);
                if (next != null)
                    list.Add(next);
                else
                    break;
            }

            if (list.Count == 1)
                return list[0];
            else
                return new BnfSequenceExpression(BnfSequenceOperator.Then, list);
        }

        /// <summary>
        /// Returns null with the reader rewound when the next tokens do not start a term; this is
        /// how ParseThenExpr knows a run has ended.
        /// </summary>
        private static BnfExpression ParseTerm(TokenReader reader, ICollection<ParseError> errorLog)
        {
            int startingOffset = reader.Position;
            int offset = reader.PeekPosition;

            //  If we're doing a look-ahead, read the marker.
            string lookAheadMarker = reader.Read("!", "~") ? reader.Current.Value : null;

            //  Check for a name
            string name = reader.Peek().Value;
            // A capture name is an identifier followed directly by a colon; name keeps the peeked
            // value only when both are read, and is cleared otherwise.
            if (!reader.Try(r => r.Read(SyntaxTokenClass.Ident) && r.ReadMinor().Value == ":"))
                name = null;

            //  Parse the term.
            BnfExpression result = null;
            // Square brackets group a full expression, restarting at the loosest precedence level;
            // a missing closing bracket is logged, but the inner expression is kept.
            if (reader.Read("["))
            {
                result = ParseExpression(reader, errorLog);
                if (result == null)
                {
                    ParseErrors.Expected.AddTo(errorLog, reader, "expression", reader.PeekPosition, 1);
                }
                else if (!reader.Read("]"))
                {
                    ParseErrors.Expected.AddTo(errorLog, reader, "]", reader.PeekPosition, 1);
                }
            }
            else if (reader.Read("<"))
            {
                string ruleName = null;
                if (!reader.Read(SyntaxTokenClass.Ident))
                {
                    ParseErrors.Expected.AddTo(errorLog, reader, "rule name", reader.PeekPosition, 1);
                    reader.Read(">");
                }
                else
                {
                    ruleName = reader.Current.Value;
                    if (!reader.Read(">"))
                    {
                        ParseErrors.Expected.AddTo(errorLog, reader, ">", reader.PeekPosition, 1);
                    }
                }
                result = new BnfRuleExpression(ruleName);
            }
            else if (reader.Read(SyntaxTokenClass.Ident))
            {
                result = new BnfLiteralExpression(reader.Current.Value);
            }
            else if (reader.Read(SyntaxTokenClass.String))
            {
                result = new BnfLiteralExpression(UnescapeString(reader.Current.Value));
            }
            else if (reader.Read(",", "/"))
            {
                result = new BnfLiteralExpression(reader.Current.Value);
            }
            else
            {
                // Rewinding to the position before the optional look-ahead marker and capture name
                // gives those tokens back, so a trailing name: with no term after it is not lost.
                reader.Position = startingOffset;
                return null;
            }

            // Wrappers nest in a fixed order: capture name innermost, repeat around it, look-ahead
            // outermost. So !x:y* becomes Not(Repeat(0, max, Name(x, y))); ~ marks a peek and ! a
            // negative look-ahead.
            if (result != null)
            {
                //  Wrap it in a capture expression.
                if (name != null)
                    result = new BnfNameExpression(name, result);

                //  Parse repeat markers.
                result = ParseRepeat(result, reader, errorLog);

                //  Wrap it in a look-ahead expression.
                if (lookAheadMarker != null)
                    result = new BnfLookAheadExpression(lookAheadMarker == "~" ? BnfLookAheadOperator.Peek : BnfLookAheadOperator.Not, result);
            }

            return result;
        }

        /// <summary>
        /// Strips one matching quote, single or double, from each end. It then converts \x hex
        /// escapes and the escapes for double quote, bell, backspace, form feed, newline, carriage
        /// return and tab; a backslash before any other character is left as is.
        /// </summary>
        public static string UnescapeString(string quoted)
        {
            if (quoted.StartsWith("\""))
            {
                quoted = quoted.Substring(1);
                if (quoted.EndsWith("\""))
                    quoted = quoted.Substring(0, quoted.Length - 1);
            }
            else if (quoted.StartsWith("'"))
            {
                quoted = quoted.Substring(1);
                if (quoted.EndsWith("'"))
                    quoted = quoted.Substring(0, quoted.Length - 1);
            }

            // Hex escapes are decoded first and take every hex digit that follows, so \x41 gives
            // A, but \x41B is read as the single code 0x41B.
            return Regex.Replace(quoted, @"\\x[0-9a-fA-F]+", e => ((char)Convert.ToInt32(e.Value.Substring(2), 16)).ToString())
                .Replace("\\\"", "\"")
                .Replace("\\a", "\a")
                .Replace("\\b", "\b")
                .Replace("\\f", "\f")
                .Replace("\\n", "\n")
                .Replace("\\r", "\r")
                .Replace("\\t", "\t");
        }

        /// <summary>
        /// Applies at most one repeat suffix: # builds a comma-delimited list through
        /// CreateCommaDelimited, * means 0 to int.MaxValue, + means 1 to int.MaxValue, and ? means
        /// 0 or 1. int.MaxValue stands for an unbounded upper limit.
        /// </summary>
        private static BnfExpression ParseRepeat(BnfExpression input, TokenReader reader, ICollection<ParseError> errorLog)
        {
            if (reader.Read("#", "*", "+", "?"))
            {
                switch (reader.Current.Value)
                {
                    case "#":
                        return BnfExpression.CreateCommaDelimited(input);
                    case "*":
                        return new BnfRepeatExpression(0, int.MaxValue, input);
                    case "+":
                        return new BnfRepeatExpression(1, int.MaxValue, input);
                    case "?":
                        return new BnfRepeatExpression(0, 1, input);
                    default:
                        throw new NotSupportedException();
                }
            }

            // Braces give explicit counts: {2} means exactly 2, {2,} means 2 or more, and {2,5}
            // means 2 to 5. Numbers are parsed as double and truncated, so {2.9} gives 2.
            if (reader.Read("{"))
            {
                int min = 0, max = 0;
                if (!reader.Read(SyntaxTokenClass.Number))
                {
                    ParseErrors.Expected.AddTo(errorLog, reader, "number", reader.PeekPosition, 1);
                }
                else
                {
                    min = (int)double.Parse(reader.Current.Value);
                }

                if (reader.Read(","))
                {
                    if (reader.Read("}"))
                    {
                        max = int.MaxValue;
                    }
                    else if (reader.Read(SyntaxTokenClass.Number))
                    {
                        max = (int)double.Parse(reader.Current.Value);
                        if (!reader.Read("}"))
                        {
                            ParseErrors.Expected.AddTo(errorLog, reader, "}", reader.PeekPosition, 1);
                        }
                    }
                    else
                    {
                        ParseErrors.Expected.AddTo(errorLog, reader, "number or %", reader.PeekPosition, 1);
                    }
                }
                else if (reader.Read("}"))
                {
                    max = min;
                }

                return new BnfRepeatExpression(min, max, input);
            }

            return input;
        }

        private static BnfAttribute ParseAttr(TokenReader reader, ICollection<ParseError> errorLog)
        {
            int offset = reader.Position;
            int errorOffset = reader.PeekPosition;
            string name = reader.Peek().Value;

            if (reader.Read(SyntaxTokenClass.AtKeyword))
            {
                if (reader.ReadMinor().Value == "(")
                {
                    var value = reader.ReadUntil(")", true, true);
                    if (!reader.Read(")"))
                    {
                        ParseErrors.Expected.AddTo(errorLog, reader, ")", reader.PeekPosition, 1);
                    }

                    return new BnfAttribute(name.Substring(1), value);
                }
            }
            return null;
        }
    }
}
