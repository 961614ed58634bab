namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents an object that can be formatted as a string.
	/// </summary>
	public interface ICssFormattable
	{
		/// <summary>
		/// Returns a formatted string representation of this instance.
		/// </summary>
		/// <param name="formatting">The formatting to apply.</param>
		/// <returns>A formatted string representation of this instance.</returns>
		string ToString(CssFormatting formatting);
	}
}
