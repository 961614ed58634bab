using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
	/// <summary>
	/// Specifies an object perform rendering of common application UI elements.
	/// </summary>
	public interface ICairoScrollViewRenderer
	{
		/// <summary>
		/// Gets or sets the background brush.
		/// </summary>
		Brush BackBrush
		{ get; set; }

		/// <summary>
		/// Gets or sets the background brush for a disabled surface.
		/// </summary>
		Brush BackBrushDisabled
		{ get; set; }
	}
}
