using System.Diagnostics;
using System.Collections.Generic;

namespace Skybound.Syntax.Bnf {
	/// <summary>
	/// Represents any expression that involves operating on a sequence of expressions.
	/// </summary>
	[DebuggerStepThrough]
	public sealed class BnfSequenceExpression : BnfExpression {

		private static readonly BnfExpression[] EmptyExpressions = new BnfExpression[0];

		private readonly BnfSequenceOperator _SequenceOperator;
		private readonly IReadOnlyList<BnfExpression> _Expressions;

		/// <summary>
		/// Creates a new <see cref="BnfExpression"/>.
		/// </summary>
		public BnfSequenceExpression (BnfSequenceOperator sequenceOperator, IReadOnlyList<BnfExpression> expressions) {
			_SequenceOperator = sequenceOperator;
			// A null list becomes a shared empty array, so Expressions is never null.
			_Expressions = expressions ?? EmptyExpressions;
		}

		/// <summary>
		/// Gets the operator that defines how elements in this sequence are handled.
		/// </summary>
		public BnfSequenceOperator SequenceOperator { get { return _SequenceOperator; } }

		/// <summary>
		/// Gets the elements in this sequence.
		/// </summary>
		public IReadOnlyList<BnfExpression> Expressions { get { return _Expressions; } }

		public override BnfExpressionType ExpressionType { get { return BnfExpressionType.Sequence; } }

	}
}
