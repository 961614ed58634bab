namespace Skybound.TextRendering {
	public enum TextLineStyle {
		/// <summary>
		/// Solid is 0 and so is the default.
		/// </summary>
		Solid, Dotted, Dashed, Double,
		/// <summary>
		/// No line is drawn.
		/// </summary>
		None
	}
}
