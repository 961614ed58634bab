namespace Skybound
{
	/// <summary>
	/// One channel of a color. The low two bits are set for every model the channel does not
	/// belong to (bit 0 for HSL, bit 1 for HSB), so ColorD.SetComponent can tell by masking with
	/// its own model whether it must convert first; the bits above number the channel.
	/// </summary>
	public enum ColorChannel
	{
		None = 0,

		Red = (1 << 2) | 3,
		Green = (2 << 2) | 3,
		Blue = (3 << 2) | 3,

		HslHue = (4 << 2) | 2,
		HslSaturation = (5 << 2) | 2,
		HslLuminance = (6 << 2) | 2,
		HslLightness = HslLuminance,

		HsbHue = (7 << 2) | 1,
		HsbSaturation = (8 << 2) | 1,
		HsbBrightness = (9 << 2) | 1,
	}
}
