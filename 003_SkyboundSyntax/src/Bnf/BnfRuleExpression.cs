using System.Diagnostics;

namespace Skybound.Syntax.Bnf {
	/// <summary>
	/// Used to refer to another expression in the grammar.
	/// </summary>
	[DebuggerStepThrough]
	public sealed class BnfRuleExpression : BnfExpression {

		private readonly string _RuleName;

		/// <summary>
		/// Creates a new <see cref=".ctor"/>.
		/// </summary>
		public BnfRuleExpression (string ruleName) {
			// Null becomes empty; the empty name counts as a terminal because it equals its own
			// uppercase form.
			_RuleName = ruleName ?? string.Empty;
		}

		/// <summary>
		/// Gets the name of the rule that is referred to by this expression.
		/// </summary>
		public string RuleName { get { return _RuleName; } }

		public override BnfExpressionType ExpressionType { get { return BnfExpressionType.Rule; } }

	}
}
