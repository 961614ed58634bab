using System;
using System.Linq;
using System.Linq.Expressions;

namespace Skybound.Syntax.Bnf {
	/// <summary>
	/// Provides access to the variables available within a LINQ expression compiled from a BNF expression.
	/// </summary>
	public interface IBnfCompilationContext {
		/// <summary>
		/// Compiled expressions read from and write results into these parameters.
		/// </summary>
		ParameterExpression ReaderParameter { get; }
		ParameterExpression ResultParameter { get; }
		Expression<Func<Boolean>> GetLinqExpression(BnfExpression expression);
	}
}
