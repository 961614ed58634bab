namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a CSS color definition.
	/// </summary>
	public interface ICssColorSpan : ICssSpan
	{
		/// <summary>
		/// Gets the color model used to define the color.
		/// </summary>
		CssColorModel ColorModel { get; }

		/// <summary>
		/// Gets the color format used to define the color.
		/// </summary>
		CssColorFormat ColorFormat { get; }
	}
}
