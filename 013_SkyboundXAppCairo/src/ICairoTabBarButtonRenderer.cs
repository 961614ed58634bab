using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
	/// <summary>
	/// Specifies visuals for a tab bar button.
	/// </summary>
	public interface ICairoTabBarButtonRenderer : ICairoButtonRenderer
	{
		/// <summary>
		/// Gets or sets the hue used for the button highlight.
		/// </summary>
		double HighlightHue
		{ get; set; }
	}
}
