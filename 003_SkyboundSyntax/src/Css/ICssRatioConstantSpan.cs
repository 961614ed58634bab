namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a constant ratio value.
	/// </summary>
	public interface ICssRatioConstantSpan : ICssSpan
	{
		/// <summary>
		/// Gets the numerator of the constant.
		/// </summary>
		decimal Numerator { get; }

		/// <summary>
		/// Gets the denominator of the constant.
		/// </summary>
		decimal Denominator { get; }
	}
}
