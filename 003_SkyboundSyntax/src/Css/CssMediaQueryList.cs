/*
 * Parses a comma-separated CSS media query list into media query objects. A grammar compiled once
 * matches the tokens and yields a flat, ordered list of labelled captures. Read walks those
 * captures, collecting an operator, a media type and feature expressions into the current query;
 * it closes that query at each comma and at the end of the captures. ParseOrThrow and Parse only
 * check their argument and hand Read a reader over raw text or an existing token sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skybound.Syntax.Bnf;

namespace Skybound.Syntax.Css
{
	public sealed class CssMediaQueryList : CssAnnotation
	{
		/// <summary>
		/// Compiled once per type. Read depends on the capture labels this grammar produces, such
		/// as "type:", "expression:", "expression:feature:" and "expression:value:", so renaming a
		/// label here means updating the string comparisons in Read.
		/// </summary>
		private static readonly BnfCompiledFunction ParseMediaQueryListFunction = BnfLibrary
			.ParseOrThrow(@"
				media_query_list	: <media_query>#;
				media_query		: [[only | not]? type:<IDENT> [ and <media_expression> ]*] | <media_expression> [ and <media_expression> ]*;
				media_expression	: expression:['(' feature:<IDENT> [':' value:<value> ]? ')'];
			", CssSpanBnfLibrary.Default)
			.GetCompiledFunction("media_query_list");
		private readonly IReadOnlyList<CssMediaQuery> _MediaQueries;

		public CssMediaQueryList(IReadOnlyList<CssMediaQuery> mediaQueries, IReadOnlyList<Token> tokens, IReadOnlyList<ParseError> errors)
			: base(tokens, errors)
		{
			this._MediaQueries = mediaQueries ?? EmptyArray<CssMediaQuery>.Instance;
		}

		public static CssMediaQueryList ParseOrThrow(string css)
		{
			if (css == null)
				throw new ArgumentNullException(nameof(css));
			return ParseError.ParseOrThrow<CssMediaQueryList>(Read, SyntaxLexer.CreateReader(css));
		}

		public static CssMediaQueryList Parse(IEnumerable<Token> tokens)
		{
			if (tokens == null)
				throw new ArgumentNullException(nameof(tokens));
			return ParseError.ParseUntilEndOfStream<CssMediaQueryList>(Read, new TokenReader(tokens));
		}

		public static CssMediaQueryList Read(TokenReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			// When the grammar does not match, null is returned, not a partial or empty list.
			var result = ParseMediaQueryListFunction(reader);
			if (!result.Success)
				return null;

			var errors = new List<ParseError>();
			var mediaQueries = new List<CssMediaQuery>();
			var mediaExpressions = new List<CssMediaExpression>();
			// These three values make up the query being built; they are reset together after each
			// comma so nothing carries into the next query.
			CssMediaQueryOperator mediaQueryOp = CssMediaQueryOperator.None;
			string mediaType = null;
			for (int i = 0; i < result.Captures.Count; i++)
			{
				var capture = result.Captures[i];
				var text = reader[capture.Index].Value;
				if (text == "only")
				{
					mediaQueryOp = CssMediaQueryOperator.Only;
				}
				else if (text == "not")
				{
					mediaQueryOp = CssMediaQueryOperator.Not;
				}
				else if (capture.QualifiedName == "type:")
				{
					mediaType = text;
				}
				else if (text == "and")
				{
					continue;
				}
				else if (capture.QualifiedName == "expression:feature:")
				{
					var feature = text;
					var property = CssPropertyScope.MediaFeature.Find(feature);
					// An unknown feature gets a temporary property so parsing can go on. Names
					// starting with "-", "min--" or "max--" pass without an error, so
					// "-webkit-device-pixel-ratio" adds none while "colr" adds
					// MediaFeatureUnknown.
					if (property == null)
					{
						property = new CssProperty(CssPropertyScope.MediaFeature, new CssPropertyTemplate { PropertyName = feature }, null, null);
						if (!feature.StartsWith("-", StringComparison.OrdinalIgnoreCase)
							&& !feature.StartsWith("min--", StringComparison.OrdinalIgnoreCase)
							&& !feature.StartsWith("max--", StringComparison.OrdinalIgnoreCase))
						{
							CssAnnotatorErrors.MediaFeatureUnknown.AddTo(errors, reader, feature, capture.Index, capture.Length);
						}
					}
					// Optional CSS span
					if (i < result.Captures.Count - 2 &&
						result.Captures[i + 1].QualifiedName == "expression:" &&
						reader[result.Captures[i + 1].Index].Value == ":" &&
						result.Captures[i + 2].QualifiedName == "expression:value:")
					{
						// For "(min-width: 600px)" the captures are the feature, the ":" and the
						// value; adding 2 moves i onto the value capture, and the loop's increment
						// then steps past it.
						i += 2;
						mediaExpressions.Add(new CssMediaExpression(property, CssSpan.ToSequence(CssSpan.FromCapture(result.Captures[i], reader))));
					}
					else
					{
						// A bare feature such as "(color)" has no value, so the expression takes
						// the property's initial value.
						mediaExpressions.Add(new CssMediaExpression(property, property.InitialValueSequence));
					}
				}
				else if (text == ",")
				{
					mediaQueries.Add(new CssMediaQuery(mediaQueryOp, mediaType, mediaExpressions));
					mediaQueryOp = CssMediaQueryOperator.None;
					mediaType = null;
					mediaExpressions = new List<CssMediaExpression>();
				}
			}
			// The last query has no trailing comma, so it is added here, but only if something was
			// captured for it; a successful match with no captures gives an empty list.
			if (mediaQueryOp != CssMediaQueryOperator.None
				|| mediaType != null
				|| mediaExpressions.Count > 0)
			{
				mediaQueries.Add(new CssMediaQuery(mediaQueryOp, mediaType, mediaExpressions));
			}
			return new CssMediaQueryList(mediaQueries, reader.Tokens, errors);
		}

		public IReadOnlyList<CssMediaQuery> MediaQueries
		{
			get { return this._MediaQueries; }
		}
		protected override string ToStringWithFormatting(CssFormatting formatting)
		{
			// With whitespace removal "screen, print" is written as "screen,print".
			var comma = formatting.RemoveWhiteSpace ? "," : ", ";
			return string.Join(comma, MediaQueries.Select(mq => mq.ToString(formatting)));
		}
	}
}
