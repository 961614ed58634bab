/*
 * Parses a CSS supports condition into a tree of feature expressions. Read runs a compiled BNF
 * grammar over the tokens. It then walks the resulting capture list in order, with one index
 * shared among mutually recursive readers for not, and/or junctions, parenthesized groups and
 * declarations. Errors that do not stop the parse, such as mixed and/or without parentheses or a
 * missing value, are collected into the returned query; a grammar mismatch returns null.
 */
using System;
using System.Collections.Generic;
using Skybound.Syntax.Bnf;

namespace Skybound.Syntax.Css {
	/// <summary>
	/// Represents a &lt;supports-condition> from the CSS Conditional Rules specification. Note that
	/// in this class "feature query" is synonymous with "supports condition".
	/// </summary>
	public sealed class CssFeatureQuery : CssAnnotation {

		/// <summary>
		/// The grammar is compiled once and shared by every parse. Its captures mark the tokens
		/// that the readers below consume.
		/// </summary>
		private static readonly BnfCompiledFunction ParseFeatureQueryFunction = BnfLibrary
			.ParseOrThrow(@"
				supports_query		: [not <parens_expression>] | [<parens_expression> [ [and | or] <parens_expression> ]*];
				parens_expression	: parens:['(' [<supports_query> | <declaration_condition>] ')'];
				declaration_condition	: property:<IDENT> [':' value:<any_balanced>* ]?;
				any_balanced			: [['(' | <FUNCTION>] <any_balanced>* ')'] | [!')' <ANY>];
			", CssSpanBnfLibrary.Default).GetCompiledFunction("supports_query");

		private readonly CssFeatureExpression _Expression;

		public CssFeatureQuery(CssFeatureExpression expression, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors)
			: base(tokens, errors) {

			_Expression = expression;
		}

		public static CssFeatureQuery ParseOrThrow(string css) {
			if (css == null) throw new ArgumentNullException("css");
			return ParseError.ParseOrThrow(Read, SyntaxLexer.CreateReader(css));
		}

		public static CssFeatureQuery Parse(IEnumerable<Token> tokens) {
			if (tokens == null) throw new ArgumentNullException("tokens");
			return ParseError.ParseUntilEndOfStream(Read, new TokenReader(tokens));
		}

		public static CssFeatureQuery Read(TokenReader reader) {
			if (reader == null) throw new ArgumentNullException("reader");

			var result = ParseFeatureQueryFunction.Invoke(reader);
			if (!result.Success) return null;

			int index = 0;
			var errors = new List<ParseError>();

			// The junction reader is tried first; it returns null unless the current capture is
			// '(', and then the not reader handles the other form.
			CssFeatureExpression expression =
				TryReadJunctionExpression(reader, result.Captures, ref index, ref errors) ??
				TryReadNotExpression(reader, result.Captures, ref index, ref errors);

			return new CssFeatureQuery(expression, reader.Tokens, errors);
		}

		private static CssFeatureExpression TryReadParenthesizedExpression(TokenReader reader, IReadOnlyList<BnfCapture> captures, ref int index, ref List<ParseError> errors) {
			var token = reader[captures[index].Index];
			if (token.Value != "(") return null;
			index++;

			token = reader[captures[index].Index];
			CssFeatureExpression expression =
				TryReadNotExpression(reader, captures, ref index, ref errors) ??
				TryReadJunctionExpression(reader, captures, ref index, ref errors) ??
				TryReadDeclarationExpression(reader, captures, ref index, ref errors);

			// Each reader leaves index on the next unread capture, so a group must end at ')'
			// here; anything else throws.
			if (reader[captures[index].Index].Value != ")") throw new Exception("Expected ')'");
			index++;

			return expression;
		}

		private static CssFeatureExpression TryReadNotExpression(TokenReader reader, IReadOnlyList<BnfCapture> captures, ref int index, ref List<ParseError> errors) {
			if (index < captures.Count && reader[captures[index].Index].Value == "not") {
				index++;

				var expression = TryReadParenthesizedExpression(reader, captures, ref index, ref errors);
				return new CssFeatureNotExpression(expression);
			}
			return null;
		}

		/// <summary>
		/// Collects terms separated by and/or. Mixing the two operators records an error at the
		/// second operator but keeps going, and the first operator then applies to all terms. For
		/// example, (a:1) and (b:2) or (c:3) yields one And junction with three terms. A single
		/// term becomes an And junction with one term.
		/// </summary>
		private static CssFeatureExpression TryReadJunctionExpression(TokenReader reader, IReadOnlyList<BnfCapture> captures, ref int index, ref List<ParseError> errors) {

			// NOTE: Chrome does not enforce the parenthesization rules for 'and'/'or',
			// so mimic that here.

			List<CssFeatureExpression> terms = null;
			CssFeatureJunctionOperator? previousOperator = null;
			CssFeatureExpression term = TryReadParenthesizedExpression(reader, captures, ref index, ref errors);

			while (term != null) {

				if (terms == null) terms = new List<CssFeatureExpression>() { term };
				else terms.Add(term);

				term = null;

				if (index < captures.Count) {
					var token = reader[captures[index].Index];
					bool isAnd;
					if ((isAnd = token.Value.Equals("and", StringComparison.OrdinalIgnoreCase)) || token.Value.Equals("or", StringComparison.OrdinalIgnoreCase)) {

						var op = isAnd ? CssFeatureJunctionOperator.And : CssFeatureJunctionOperator.Or;
						if (previousOperator == null) {
							previousOperator = op;
						} else if (previousOperator != op) {
							CssAnnotatorErrors.FeatureParensRequired.AddTo(ref errors, reader, captures[index].Index, 1);
						}

						index++;

						term = TryReadParenthesizedExpression(reader, captures, ref index, ref errors);
					}
				}
			}

			if (terms == null || terms.Count < 1) return null;

			if (previousOperator == null) previousOperator = CssFeatureJunctionOperator.And;
			return new CssFeatureJunctionExpression(previousOperator.Value, terms);
		}

		/// <summary>
		/// Value captures are those whose qualified name extends the colon capture's name with
		/// 'value:'. The value text runs from the first of these captures to the capture after
		/// them. For (color:) there is no value capture, so an error is placed at the colon and the
		/// value is empty. Without a colon, the error goes at the token before and the value is
		/// also empty.
		/// </summary>
		private static CssFeatureExpression TryReadDeclarationExpression(TokenReader reader, IReadOnlyList<BnfCapture> captures, ref int index, ref List<ParseError> errors) {

			var anyBalancedCapture = reader[captures[index].Index];
			if (anyBalancedCapture.Value == ")") return null;

			string property = anyBalancedCapture.Value;
			index++;

			anyBalancedCapture = reader[captures[index].Index];
			int valueIndex;
			int length;
			if (reader[captures[index].Index].Value == ":") {
				string anyBalancedCaptureName = captures[index].QualifiedName + "value:";
				index++;

				// Get all contiguous AnyBalanced captures
				int valueIndexBeforeColon = index;
				while (index < captures.Count && captures[index].QualifiedName.StartsWith(anyBalancedCaptureName, StringComparison.Ordinal))
					index++;

				if (valueIndexBeforeColon == index) {
					CssAnnotatorErrors.FeatureValueRequired.AddTo(ref errors, reader, captures[index - 1].Index, 1);
				}

				valueIndex = captures[valueIndexBeforeColon].Index;
				length = captures[index].Index - valueIndex;

			} else {
				CssAnnotatorErrors.FeatureValueRequired.AddTo(ref errors, reader, captures[index].Index - 1, 1);
				valueIndex = captures[index].Index;
				length = 0;
			}

			return new CssFeatureDeclarationExpression(
				property: property,
				value: reader.ToArray(valueIndex, length).JoinTokenValues().Trim()
			);
		}

		public CssFeatureExpression Expression { get { return _Expression; } }
		/// <summary>
		/// An absent expression prints as an empty string.
		/// </summary>
		protected override string ToStringWithFormatting(CssFormatting formatting) {
			return Expression == null ? string.Empty : Expression.ToString(formatting);
		}


	}
}
