namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents an CSS <c>initial</c> declaration.
	/// </summary>
	public interface ICssInitialValueExpression
	{
		/// <summary>
		/// Gets the <see cref="CssSpanSequence"/> that makes up the initial value.
		/// </summary>
		CssSpanSequence InitialValueSequence { get; }
	}
}
