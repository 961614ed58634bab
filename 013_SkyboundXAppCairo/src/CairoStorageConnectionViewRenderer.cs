/*
 * Styles a storage connection view once its initialization completes. It sets scaled padding,
 * margins and minimum sizes on the URI label, error label, progress view and buttons. The error
 * label gets warm HSL text on a rounded, bordered background, and a stack border is put around the
 * whole view. The extender objects are kept in no field; assigning their Source is the only link
 * made to the view.
 */
using System;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.TextRendering;
using Skybound.XApp.Storage;

namespace Skybound.XApp.Cairo
{
	public class CairoStorageConnectionViewRenderer<TStorageConnectionView> : XViewRenderer<TStorageConnectionView>
		where TStorageConnectionView : XStorageConnectionView
	{
		[EventHandler]
		protected virtual void InitializationComplete(object sender, EventArgs e)
		{
			Source.LayoutPadding = 6.ScaleX();
			Source.UriLabel.LayoutMargin = 6.ScaleX();
			
			Source.ErrorLabel.LayoutMargin = 6.ScaleX();
			Source.ErrorLabel.TextPadding = 8.ScaleX();
			Source.ErrorLabel.TextEffects = Brush.FromHsl(33, 85, 90);
			Source.ErrorLabel.ImageTextMargin = 6.ScaleX();
			
			// The progress view gets a scaled 20×20 minimum and sits at the middle right with an
			// 8-unit right margin; BoundsRequestNoResize is set on it.
			Source.ProgressView.SizeRequestMinimum = new Size32(20, 20).ScaleCopy();
			Source.ProgressView.LayoutMargin = new Padding32(0, 0, 8, 0).ScaleCopy();
			Source.ProgressView.BoundsRequestAlignment = RectAlignment.MiddleRight;
			Source.ProgressView.BoundsRequestNoResize = true;
			
			Source.ConnectButton.LayoutMargin = 6.ScaleX();
			Source.ConnectButton.SizeRequestMinimum = new Size32(80, 24).ScaleCopy();
			
			Source.EditButton.LayoutMargin = 6.ScaleX();
			Source.EditButton.SizeRequestMinimum = new Size32(80, 24).ScaleCopy();
			
			// The error label's background uses a 1-unit border with a 3.0 corner radius, in HSL
			// colours with the same 33 hue as its text effects.
			new CairoBackgroundExtender() {
				Source = Source.ErrorLabel,
				BorderBrush = Brush.FromHsl(33, 85, 172),
				BackBrush = Brush.FromHsl(33, 180, 224),
				BorderWidth = 1,
				BorderRadius = 3.0,
			};
			
			new CairoStackBorderExtender() {
				Source = Source,
				BorderBrush = CairoTheme.Brush(160.0, 16.0),
			};
		}
	}
}
