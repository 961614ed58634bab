/*
 * Converts font weight and style values between the text-rendering enums and Cairo's two small
 * enums. Weight conversion loses detail in both directions, and style conversion is a plain
 * numeric cast.
 */
using Skybound.TextRendering;

namespace Skybound.Cairo
{
	static class FontEnumExtensions
	{
		public static CairoFontWeight ToCairo(this FontWeight weight)
		{
			// Any weight below SemiBold becomes Normal. SemiBold and every heavier weight become
			// Bold.
			if(weight < FontWeight.SemiBold)
				return CairoFontWeight.Normal;
			else
				return CairoFontWeight.Bold;
		}
		
		public static FontWeight ToFontWeight(this CairoFontWeight weight)
		{
			if(weight == CairoFontWeight.Normal)
				return FontWeight.Normal;
			else
				return FontWeight.Bold;
		}
		
		public static CairoFontSlant ToCairo(this FontStyle style)
		{
			return (CairoFontSlant)style;
		}
		
		public static FontStyle ToFontStyle(this CairoFontSlant slant)
		{
			return (FontStyle)slant;
		}
	}
}
