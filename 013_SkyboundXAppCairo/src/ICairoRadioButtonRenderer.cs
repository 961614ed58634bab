using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
	/// <summary>
	/// Specifies visuals for a radio button.
	/// </summary>
	public interface ICairoRadioButtonRenderer : ICairoButtonRenderer
	{
		/// <summary>
		/// Gets or sets the number of notifications to display.
		/// </summary>
		int NotificationCount
		{ get; set; }

		/// <summary>
		/// Gets or sets the notification count image.
		/// </summary>
		CairoNotificationCountImage NotificationCountImage
		{ get; set; }

		/// <summary>
		/// Gets or sets the extra width and height for the compressed size.
		/// </summary>
		Size32 CompressedSizeExtra
		{ get; set; }
	}
}
