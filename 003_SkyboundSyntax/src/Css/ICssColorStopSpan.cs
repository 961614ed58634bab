namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a color stop definition within a gradient definition.
	/// </summary>
	public interface ICssColorStopSpan : ICssSpan
	{
		/// <summary>
		/// Gets the color (as an <see cref="ICssColorSpan"/>) associated with the color stop.
		/// </summary>
		ICssSpan Color { get; }

		/// <summary>
		/// Gets the position (as an <see cref="ICssDistanceConstantSpan"/> or <see cref="ICssNumericConstantSpan"/>) associated
		/// with the color stop.
		/// </summary>
		ICssSpan Position { get; }
	}
}
