namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents the Backus-Naur form definition of a single <see cref="CssPropertyDefinition"/>.
	/// </summary>
	public interface ICssBnfExpression
	{
		/// <summary>
		/// Gets the <see cref="CssValueTypes"/> represented by this expression. 
		/// </summary>
		CssValueTypes ValueTypes { get; }

		/// <summary>
		/// Gets the <see cref="CssValueFlags"/> for this expression.
		/// </summary>
		CssValueFlags ValueFlags { get; }

		/// <summary>
		/// Gets a string representation of the first representable value give the expression.
		/// </summary>
		string SampleValue { get; }
	}
}
