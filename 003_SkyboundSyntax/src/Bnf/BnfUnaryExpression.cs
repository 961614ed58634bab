using System;

namespace Skybound.Syntax.Bnf {
	/// <summary>
	/// Base class for expressions that operate on a single child expression.
	/// </summary>
	public abstract class BnfUnaryExpression : BnfExpression {

		private readonly BnfExpression _Expression;

		#region .ctor

		protected BnfUnaryExpression (BnfExpression expression) {
			// Every unary expression needs a child; the analysis visits it without a null check.
			if (expression == null) throw new ArgumentNullException("expression");
			_Expression = expression;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the expression that this unary expression operates on.
		/// </summary>
		public BnfExpression Expression { get { return _Expression; } }

		#endregion

	}
}
