using System;
using System.Linq.Expressions;

namespace Skybound.Syntax.Bnf {
	/// <summary>
	/// Provides compilation logic for a custom BNF expression.
	/// </summary>
	public interface IBnfCustomExpressionCompilation {
		/// <summary>
		/// Gets a Linq-based expression which implements this BNF expression.
		/// </summary>
		Expression<Func<Boolean>> GetLinqExpression(IBnfCompilationContext context);
	}
}
