namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a numeric constant.
	/// </summary>
	public interface ICssNumericConstantSpan : ICssSpan
	{
		/// <summary>
		/// Gets the numeric value of the constant.
		/// </summary>
		decimal Value { get; }
	}
}
