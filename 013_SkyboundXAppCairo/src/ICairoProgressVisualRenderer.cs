using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
	/// <summary>
	/// Specifies an object that renders common control visuals with Cairo.
	/// </summary>
	public interface ICairoProgressVisualRenderer
	{
		/// <summary>
		/// Gets or sets the settings used to draw a spinning progress indicator.
		/// </summary>
		CairoSpinningProgress SpinningProgress
		{ get; set; }
	}
}
