/*
 * Walks a rule's expression tree depth-first with an explicit stack, yielding each expression
 * before its children and following rule references into the referenced rules' own expressions.
 * The overloads all funnel into the resolver-function form: a library becomes a name lookup, and a
 * null resolver leaves references unexpanded. An optional predicate can stop descent below any
 * expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Bnf
{
	public static class BnfExpressionEnumerator
	{
		public static IEnumerable<BnfExpression> EnumerateExpressions(this BnfRule forRule, BnfLibrary optionalLibrary)
		{
			return forRule.EnumerateExpressions(optionalLibrary, null);
		}

		public static IEnumerable<BnfExpression> EnumerateExpressions(this BnfRule forRule, BnfLibrary optionalLibrary, Func < BnfExpression, bool > includeChildren)
		{
			// A null library yields a null resolver, so rule references are still yielded but
			// never expanded.
			return forRule.EnumerateExpressions(optionalLibrary == null ? (Func < string, BnfRule >)null : ruleName =>
			{
				BnfLibrary ignored;
				return optionalLibrary.ResolveRule( ruleName, out ignored );
			} , includeChildren);
		}

		public static IEnumerable<BnfExpression> EnumerateExpressions(this BnfRule forRule, Func < string, BnfRule > resolveRule)
		{
			return forRule.EnumerateExpressions(resolveRule, null);
		}

		public static IEnumerable<BnfExpression> EnumerateExpressions(this BnfRule forRule, Func < string, BnfRule > resolveRule, Func < BnfExpression, bool > includeChildren)
		{
			if (forRule == null)
				throw new ArgumentNullException("forRule");
			var pending = new Stack < BnfExpression > ();
			// Expanding each referenced name at most once keeps recursive grammars from looping
			// forever.
			var visitedRules = new HashSet < string > ();
			pending.Push(forRule.Expression);
			while (pending.Count > 0)
			{
				var item = pending.Pop();
				// Yielded before the child checks, so pruned expressions still appear themselves.
				yield return item;
				//  Skip custom and literal expressions.
				if (item.ExpressionType == BnfExpressionType.Custom || item.ExpressionType == BnfExpressionType.Literal)
					continue;
				//  Check if the caller wants to include expressions inside this expression.
				if (includeChildren != null && !includeChildren(item))
					continue;
				switch (item.ExpressionType)
				{
					//  Push all expressions within this expression.
					case BnfExpressionType.Name:
					case BnfExpressionType.LookAhead:
					case BnfExpressionType.Repeat:
						pending.Push(((BnfUnaryExpression) item).Expression);
						break;
					
					//  Push all children of the sequence.
					case BnfExpressionType.Sequence:
						// Children are pushed in order, so they pop in reverse: the last sequence
						// item is yielded first.
						foreach (var expr in ((BnfSequenceExpression) item).Expressions)
							pending.Push(expr);
						break;
					
					//  Push the expression for any rule we haven't seen before
					//  that are referenced within the rules.
					case BnfExpressionType.Rule:
						if (resolveRule == null) continue;
						var ruleName = ((BnfRuleExpression) item).RuleName;
						if (!visitedRules.Contains(ruleName))
						{
							var rule = resolveRule(((BnfRuleExpression) item).RuleName);
							// An unresolved name is not marked visited, so a later reference to it
							// tries resolving again.
							if (rule != null)
							{
								visitedRules.Add(ruleName);
								pending.Push(rule.Expression);
							}
						}
						break;
				}
			}
		}
	}
}
