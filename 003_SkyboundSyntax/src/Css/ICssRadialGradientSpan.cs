namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a CSS radial gradient definition.
	/// </summary>
	public interface ICssRadialGradientSpan : ICssGradientSpan
	{
		/// <summary>
		/// Gets the ending shape of the gradient.
		/// </summary>
		CssRadialGradientEndingShape EndingShape { get; }

		/// <summary>
		/// Gets the extent sequence.
		/// </summary>
		CssSpanSequence Extent { get; }

		/// <summary>
		/// Gets the position sequence.
		/// </summary>
		CssSpanSequence AtPosition { get; }
	}
}
