namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a CSS linear, radial, or conic gradient definition.
	/// </summary>
	public interface ICssGradientSpan : ICssSpan
	{
		/// <summary>
		/// Gets whether the gradient repeats.
		/// </summary>
		bool Repeating { get; }

		/// <summary>
		/// Gets the color stops associated with the gradient.
		/// </summary>
		System.Collections.Generic.IReadOnlyList<ICssColorStopSpan> ColorStops { get; }
	}
}
