/*
 * Holds a parsed media query, made of an optional not/only prefix, a media type and feature
 * expressions, and rebuilds its text. The constructor turns null arguments into an empty type and
 * an empty list, so ToString needs no null checks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Skybound.Syntax.Css
{
	public sealed class CssMediaQuery : ICssFormattable
	{
		private readonly CssMediaQueryOperator _QueryOperator;
		private readonly string _MediaType;
		private readonly IReadOnlyList<CssMediaExpression> _MediaExpressions;

		public CssMediaQuery(CssMediaQueryOperator queryOperator, string mediaType, IReadOnlyList<CssMediaExpression> mediaExpressions)
		{
			_QueryOperator = queryOperator;
			_MediaType = mediaType ?? string.Empty;
			_MediaExpressions = mediaExpressions ?? EmptyArray<CssMediaExpression>.Instance;
		}

		public CssMediaQueryOperator QueryOperator
		{
			get { return _QueryOperator; }
		}

		public string MediaType
		{
			get { return _MediaType; }
		}

		public IReadOnlyList<CssMediaExpression> MediaExpressions
		{
			get { return _MediaExpressions; }
		}

		public override string ToString()
		{
			return ToString(CssFormatting.Default);
		}

		public string ToString(CssFormatting formatting)
		{
			var result = new StringBuilder();
			if (this.QueryOperator == CssMediaQueryOperator.Not)
				result.Append("not");
			else if (this.QueryOperator == CssMediaQueryOperator.Only)
				result.Append("only");
			// The separating space is written only when there is both a prefix and a media type.
			if (this.QueryOperator != CssMediaQueryOperator.None && !string.IsNullOrEmpty(this.MediaType))
				result.Append(" ");
			if (!string.IsNullOrEmpty(this.MediaType))
			{
				result.Append(this.MediaType);
				if (this.MediaExpressions.Count > 0)
					result.Append(" and ");
			}
			// Each expression is wrapped in parentheses and joined with " and "; Only, "screen"
			// and one expression give "only screen and (min-width: 600px)".
			return result.Append(string.Join(" and ", this.MediaExpressions.Select(me => "(" + me.ToString(formatting) + ")"))).ToString();
		}
	}
}
