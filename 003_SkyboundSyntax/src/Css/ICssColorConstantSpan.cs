using System;

namespace Skybound.Syntax.Css
{
	/// <summary>
	/// Represents a constant color value that has been defined as named constant or an RGB(A)/HSL(A) value.
	/// </summary>
	public interface ICssColorConstantSpan : ICssColorSpan
	{
		/// <summary>
		/// Gets an array of 3-4 <see cref="Decimal"/> components depending on if the color value has an alpha component.
		/// </summary>
		/// <returns>The returned components will be (R, G, B, [Alpha]) for the <see cref="CssColorModel.Rgb"/> model, 
		/// or (H, S, L, [Alpha]) for the <see cref="CssColorModel.Hsl"/> model.</returns>
		decimal[] GetComponents();
	}
}
