namespace Skybound.Syntax.Bnf {
	/// <summary>
	/// Base class for user-defined expressions.
	/// </summary>
	public abstract class BnfCustomExpression : BnfExpression {

		/// <summary>
		/// Gets the string representation of the expression.
		/// </summary>
		public abstract override string ToString();

		/// <summary>
		/// Creates a new <see cref=".ctor"/>.
		/// </summary>
		protected BnfCustomExpression () { }

		public sealed override BnfExpressionType ExpressionType { get { return BnfExpressionType.Custom; } }
	}
}
