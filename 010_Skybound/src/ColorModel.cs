namespace Skybound
{
	/// <summary>
	/// The model in which a <see cref="ColorD"/> holds its three channels. The values are the ones
	/// ColorD keeps in the low two bits of its alpha field.
	/// </summary>
	public enum ColorModel
	{
		Rgb = 0,
		Hsl = 1,
		Hsb = 2,
	}
}
