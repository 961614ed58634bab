namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a CSS function token sequence.
	/// </summary>
	public interface ICssFunctionSpan : ICssSpan
	{
		/// <summary>
		/// Gets the name of the CSS function.
		/// </summary>
		string FunctionName { get; }
	}

	/// <summary>
	/// Represents a CSS function token sequence where parameters are represented by spans.
	/// </summary>
	public interface ICssFunctionSpanWithParameters : ICssFunctionSpan
	{
		/// <summary>
		/// Gets the underling <see cref="CssSpanSequence"/> making up the function parameters.
		/// </summary>
		CssSpanSequence Parameters { get; }
	}

	/// <summary>
	/// Represents a CSS function token sequence where parameters are represented by raw tokens.
	/// </summary>
	/// <remarks>In most cases, an instance of a type implementing <see cref="ICssFunctionSpanWithParameters"/> is also returned.<para>
	/// The CSS parser will return an ICssSpan instance that also implements <see cref="ICssFunctionSpanWithTokens"/> if the function
	/// value type (<see cref="CssValueTypes"/>) was not <see cref="CssValueTypes.Unknown"/>, but the function parameters could not
	/// be parsed into spans.</para></remarks>
	public interface ICssFunctionSpanWithTokens : ICssFunctionSpan
	{
		/// <summary>
		/// Gets the collection of unprocessed tokens that make up the function parameter structure.
		/// </summary>
		System.Collections.Generic.IReadOnlyList<Token> ParameterTokens { get; }
	}
}
