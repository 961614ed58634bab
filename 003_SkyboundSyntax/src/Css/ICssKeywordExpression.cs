namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a value definition that is defined as one or more predefined keywords.
	/// </summary>
	public interface ICssKeywordExpression
	{
		/// <summary>
		/// Gets the keywords associated with this instance.
		/// </summary>
		System.Collections.Generic.IReadOnlyList<string> Keywords { get; }

		/// <summary>
		/// Gets the value types supported.
		/// </summary>
		CssValueTypes ValueTypes { get; }
	}
}
