using System.Diagnostics;

namespace Skybound.Syntax.Bnf {
	[DebuggerStepThrough]
	public sealed class BnfRepeatExpression : BnfUnaryExpression {

		private readonly int _Minimum;
		private readonly int _Maximum;

		#region .ctor

		/// <summary>
		/// Creates a new <see cref=".ctor"/>.
		/// </summary>
		/// <param name="minimum">Minimum number of times to repeat. Must be at least zero.</param>
		/// <param name="maximum">Maximum number of times to repeat. Set to <see cref="int.MaxValue"/> for no limit.</param>
		/// <param name="expression">Expression the repeat.</param>
		public BnfRepeatExpression (int minimum, int maximum, BnfExpression expression) : base(expression) {
			// Neither bound is validated; the analysis treats maximum 0 as never matching, 1 as
			// optional and int.MaxValue as unbounded.
			_Minimum = minimum;
			_Maximum = maximum;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the minimum number of times that this expression can repeat.
		/// </summary>
		public int Minimum { get { return _Minimum; } }

		/// <summary>
		/// Gets the maximum number of times that this expression can repeat.
		/// </summary>
		public int Maximum { get { return _Maximum; } }

		public override BnfExpressionType ExpressionType { get { return BnfExpressionType.Repeat; } }

		#endregion

	}
}
