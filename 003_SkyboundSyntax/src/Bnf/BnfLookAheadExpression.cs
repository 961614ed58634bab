/*
 * Wraps a child expression with a look-ahead operator; the child is stored and null-checked by
 * BnfUnaryExpression.
 */
using System.Diagnostics;

namespace Skybound.Syntax.Bnf {
	[DebuggerStepThrough]
	public sealed class BnfLookAheadExpression : BnfUnaryExpression {

		/// <summary>
		/// BnfAnalysis gives every look-ahead zero captures, and treats it as never failing only
		/// for Peek over a child that never fails.
		/// </summary>
		private readonly BnfLookAheadOperator _LookAheadOperator;

		#region .ctor

		public BnfLookAheadExpression (BnfLookAheadOperator lookAheadOperator, BnfExpression expression) : base(expression) {
			_LookAheadOperator = lookAheadOperator;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the operating behavior of this look-ahead expression.
		/// </summary>
		public BnfLookAheadOperator LookAheadOperator { get { return _LookAheadOperator; } }

		public override BnfExpressionType ExpressionType { get { return BnfExpressionType.LookAhead; } }

		#endregion

	}
}
