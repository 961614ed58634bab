namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a distance constant that has a defined value type (See <see cref="CssValueTypes"/>).
	/// </summary>
	public interface ICssDistanceConstantSpan : ICssNumericConstantSpan
	{
		/// <summary>
		/// Gets the value type of the constant.
		/// </summary>
		CssUnit Unit { get; }
	}
}
