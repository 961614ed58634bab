using System;

namespace Skybound.Syntax.Bnf {
	/// <summary>
	/// Provides a way to get a <see cref="BnfRule" /> based on a rule name.
	/// </summary>
	public interface IBnfRuleResolver {
		/// <summary>
		/// Finds a grammar rule by name.
		/// </summary>
		BnfRule ResolveRule(String ruleName);
	}
}
