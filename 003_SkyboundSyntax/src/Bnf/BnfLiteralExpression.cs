/*
 * Holds fixed text to match; BnfAnalysis counts each literal as exactly one capture that can fail.
 */
using System.Diagnostics;

namespace Skybound.Syntax.Bnf {
	[DebuggerStepThrough]
	public sealed class BnfLiteralExpression : BnfExpression {

		private readonly string _Literal;
		public BnfLiteralExpression (string literal) {
			// A null literal is stored as empty, so Literal never returns null.
			_Literal = literal ?? string.Empty;
		}

		/// <summary>
		/// Gets the literal text to match.
		/// </summary>
		public string Literal { get { return _Literal; } }

		public override BnfExpressionType ExpressionType { get { return BnfExpressionType.Literal; } }

	}
}
