namespace Skybound.Syntax.Bnf {
	/// <summary>
	/// Provides analysis information for a <see cref="BnfCustomExpression" /> instance.
	/// </summary>
	public interface IBnfCustomExpressionAnalysis {
		/// <summary>
		/// Returns detailed expression analysis for this instance.
		/// </summary>
		BnfExpressionAnalysis GetExpressionAnalysis();
	}
}
