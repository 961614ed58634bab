namespace Skybound.Cairo
{
	/// <summary>
	/// Defines winding rules for filling a <see cref="Surface"/>.
	/// </summary>
	public enum FillRule
	{
		/// <summary>
		/// Nonzero rule.
		/// </summary>
		Winding,
		
		/// <summary>
		/// Odd-even rule.
		/// </summary>
		EvenOdd
	}
}
