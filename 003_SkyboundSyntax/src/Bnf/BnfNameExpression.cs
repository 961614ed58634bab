using System.Diagnostics;

namespace Skybound.Syntax.Bnf {
	[DebuggerStepThrough]
	public sealed class BnfNameExpression : BnfUnaryExpression {

		private readonly string _Name;
		public BnfNameExpression (string name, BnfExpression expression) : base(expression) {
			// A null name becomes empty so formatting and equality never see null.
			_Name = name ?? string.Empty;
		}

		/// <summary>
		/// Gets the name of the capture that this expression produces.
		/// </summary>
		public string Name { get { return _Name; } }

		public override BnfExpressionType ExpressionType { get { return BnfExpressionType.Name; } }

	}
}
