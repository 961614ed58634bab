using System;
using System.Linq;

namespace Skybound.Syntax.Bnf
{
	internal static class BnfExpressionFormatter
	{
		#region ConvertToString

		/// <summary>
		/// Converts a <see cref="BnfExpression"/> to a text representation.
		/// Parenthesis are added to all sub-expressions within <paramref name="expr"/> for
		/// correct mathemtical operator precedence.
		/// </summary>
		/// <param name="expr">
		/// The <see cref="BnfExpression"/> to convert to a string.
		/// </param>
		/// <returns>
		/// Returns the string representation of <paramref name="expr"/>.
		/// </returns>
		public static string ConvertToString(BnfExpression expr)
		{
			if (expr == null)
				throw new ArgumentNullException("expr");
			return new Visitor().Visit(expr);
		}

		/// <summary>
		/// Turns an expression back into grammar text, adding square brackets only where precedence
		/// would otherwise change the grouping.
		/// </summary>
		private class Visitor : BnfExpressionVisitor < string >
		{
			/// <summary>
			/// Relies on the BnfExpressionType ordering matching operator precedence: a
			/// lower-valued inner type binds more loosely than its outer expression.
			/// </summary>
			private string ParenthesizeInnerExpression(BnfExpression outer, BnfExpression inner)
			{
				//  Parenthesize inner expression if it has a lower precedence.
				var needsParenthesis =
					//  Check if mathematical operator precedence requires a parenthesis.
					inner.ExpressionType < outer.ExpressionType
					//  Check if we have a nested sequence expression of different types and
					//  no parenthesis to specify how to group the items.
					||
					(
						inner.ExpressionType == outer.ExpressionType && inner.ExpressionType == BnfExpressionType.Sequence
						&& ((BnfSequenceExpression) inner).Expressions.Count > 1 && !BnfExpression.IsCommaDelimted((BnfSequenceExpression) inner)
						&& ((BnfSequenceExpression) inner).SequenceOperator < ((BnfSequenceExpression) outer).SequenceOperator
					);
				// Square brackets, not parentheses, are the grouping syntax written back out.
				return needsParenthesis ? "[ " + Visit(inner) + " ]" : Visit(inner);
			}

			private static string GetDelimiter(BnfSequenceOperator sequenceOperator)
			{
				switch (sequenceOperator)
				{
					case BnfSequenceOperator.Then:
						return " ";
					case BnfSequenceOperator.OneOf:
						return " | ";
					case BnfSequenceOperator.AllOf:
						return " && ";
					case BnfSequenceOperator.LongestOneOf:
						return " ^ ";
					case BnfSequenceOperator.OneOrMoreOf:
						return " || ";
				}
				throw new ArgumentException("sequenceOperator");
			}

			protected override string VisitSequence(BnfSequenceExpression sequenceExpression)
			{
				// A comma-delimited sequence prints as its first item followed by "#"; any other
				// items are not written.
				if (BnfExpression.IsCommaDelimted(sequenceExpression))
					return ParenthesizeInnerExpression(sequenceExpression, sequenceExpression.Expressions[0]) + "#";
				return string.Join(GetDelimiter(sequenceExpression.SequenceOperator), sequenceExpression.Expressions.Select(inner => ParenthesizeInnerExpression(sequenceExpression, inner)));
			}

			private static string GetPrefix(BnfLookAheadOperator lookAheadOperator)
			{
				switch (lookAheadOperator)
				{
					case BnfLookAheadOperator.Not:
						return "!";
					case BnfLookAheadOperator.Peek:
						return "~";
				}
				throw new ArgumentException("lookAheadOperator");
			}

			protected override string VisitLookAhead(BnfLookAheadExpression lookAheadExpression)
			{
				return GetPrefix(lookAheadExpression.LookAheadOperator) + ParenthesizeInnerExpression(lookAheadExpression, lookAheadExpression.Expression);
			}

			private static string GetSuffix(BnfRepeatExpression repeatExpression)
			{
				if (repeatExpression.Minimum == 0 && repeatExpression.Maximum == 1)
					return "?";
				if (repeatExpression.Minimum == 0 && repeatExpression.Maximum == int.MaxValue)
					return "*";
				if (repeatExpression.Minimum == 1 && repeatExpression.Maximum == int.MaxValue)
					return "+";
				// Other bounds print as "{min,max}", with an open upper bound left blank, so min 2
				// and no limit gives "{2,}".
				return "{" + repeatExpression.Minimum + "," + (repeatExpression.Maximum == int.MaxValue ? string.Empty : repeatExpression.Maximum.ToString()) + "}";
			}

			protected override string VisitRepeat(BnfRepeatExpression repeatExpression)
			{
				return ParenthesizeInnerExpression(repeatExpression, repeatExpression.Expression) + GetSuffix(repeatExpression);
			}

			protected override string VisitName(BnfNameExpression nameExpression)
			{
				return nameExpression.Name + ":" + ParenthesizeInnerExpression(nameExpression, nameExpression.Expression);
			}

			protected override string VisitLiteral(BnfLiteralExpression literalExpression)
			{
				return literalExpression.Literal;
			}

			protected override string VisitRule(BnfRuleExpression ruleExpression)
			{
				return "<" + ruleExpression.RuleName + ">";
			}

			protected override string VisitCustom(BnfCustomExpression customExpression)
			{
				return customExpression.ToString();
			}
		}

		#endregion ConvertToString
	}
}
