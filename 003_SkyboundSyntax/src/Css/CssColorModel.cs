namespace Skybound.Syntax.Css {
	/// <exclude />
	public enum CssColorModel {
		/// <summary>
		/// Red-Green-Blue format
		/// </summary>
		Rgb = 0,
		/// <summary>
		/// Hue-Saturation-Lightness format
		/// </summary>
		Hsl = 1
	}
}
