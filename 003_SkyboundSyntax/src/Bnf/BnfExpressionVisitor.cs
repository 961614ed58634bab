/*
 * Defines a result-returning visitor over BNF expression trees. Visit reads the expression's type
 * tag, casts the expression to the matching concrete class and calls the one abstract handler for
 * that kind. A subclass therefore supplies seven handlers, and recursion into child expressions is
 * left to those handlers.
 */
using System;

namespace Skybound.Syntax.Bnf
{
    public abstract class BnfExpressionVisitor<TResult>
    {
        /// <summary>
        /// The debugger steps over this method, so stepping goes straight into the handler; because
        /// it is virtual, a subclass can override it to intercept every node.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public virtual TResult Visit(BnfExpression expression)
        {
            // The cast relies on the type tag agreeing with the runtime class; a tag outside the
            // seven listed kinds throws NotSupportedException.
            switch (expression.ExpressionType)
            {
                case BnfExpressionType.Sequence:    return VisitSequence((BnfSequenceExpression)expression);
                case BnfExpressionType.LookAhead:   return VisitLookAhead((BnfLookAheadExpression)expression);
                case BnfExpressionType.Repeat:      return VisitRepeat((BnfRepeatExpression)expression);
                case BnfExpressionType.Name:        return VisitName((BnfNameExpression)expression);
                case BnfExpressionType.Literal:     return VisitLiteral((BnfLiteralExpression)expression);
                case BnfExpressionType.Rule:        return VisitRule((BnfRuleExpression)expression);
                case BnfExpressionType.Custom:      return VisitCustom((BnfCustomExpression)expression);
                default: throw new NotSupportedException();
            }
        }

        protected abstract TResult VisitSequence(BnfSequenceExpression sequenceExpression);
        protected abstract TResult VisitLookAhead(BnfLookAheadExpression lookAheadExpression);
        protected abstract TResult VisitRepeat(BnfRepeatExpression repeatExpression);
        protected abstract TResult VisitName(BnfNameExpression nameExpression);
        protected abstract TResult VisitLiteral(BnfLiteralExpression literalExpression);
        protected abstract TResult VisitRule(BnfRuleExpression ruleExpression);
        protected abstract TResult VisitCustom(BnfCustomExpression customExpression);
    }
}
