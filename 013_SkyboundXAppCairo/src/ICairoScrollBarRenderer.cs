using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
	/// <summary>
	/// Specifies visuals for a scroll bar.
	/// </summary>
	public interface ICairoScrollBarRenderer
	{
		/// <summary>
		/// Gets or sets the brush to use for scroll track.
		/// </summary>
		Brush ScrollBarTrackBrush
		{ get; set; }

		/// <summary>
		/// Gets or sets the brush to use for the scroll knob.
		/// </summary>
		Brush ScrollBarThumbBrush
		{ get; set; }

		/// <summary>
		/// Gets or sets the brush to use for the scroll arrows.
		/// </summary>
		Brush ScrollBarArrowsBrush
		{ get; set; }
	}
}
