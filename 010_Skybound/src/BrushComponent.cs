namespace Skybound
{
	/// <summary>
	/// A channel of a brush's colors. Every value but Alpha equals the <see cref="ColorChannel"/>
	/// it is cast to; Hue, Saturation and Luminance are the HSL channels.
	/// </summary>
	public enum BrushComponent
	{
		Red = ColorChannel.Red,
		Green = ColorChannel.Green,
		Blue = ColorChannel.Blue,
		Hue = ColorChannel.HslHue,
		Saturation = ColorChannel.HslSaturation,
		Luminance = ColorChannel.HslLuminance,
		Alpha = -1,
	}
}
