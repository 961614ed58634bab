namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a CSS linear gradient definition.
	/// </summary>
	public interface ICssLinearGradientSpan : ICssGradientSpan
	{
		/// <summary>
		/// Gets the angle of the gradient, or <c>null</c> if none is applicable.
		/// </summary>
		ICssSpan Angle { get; }
		
		/// <summary>
		/// Gets the direction of the gradient.
		/// </summary>
		CssLinearGradientDirection Direction { get; }
	}
}
