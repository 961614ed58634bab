/*
 * Lays out and styles the storage file dialog once initialization completes. It sizes the path and
 * kind fields and gives the browse and option panels bordered backgrounds. The origin tab bar gets
 * a resize rule, a stack border and plus and minus buttons built from CairoStockImages. It sets a
 * scaled 720×500 default size, and gives the dialog a theme background plus a modal-parent
 * extender on the browse panel. Each extender takes effect only through its Source assignment;
 * none is kept in a field.
 */
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Selective;
using Skybound.TextRendering;
using Skybound.XApp.Storage;

namespace Skybound.XApp.Cairo
{
	public class CairoStorageFileDialogRenderer<TStorageFileDialog> : XViewRenderer<TStorageFileDialog>
		where TStorageFileDialog : XStorageFileDialog
	{
		[EventHandler]
		protected virtual void InitializationComplete(object sender, System.EventArgs e)
		{
			// This padding of 8 is set without scaling, unlike the scaled values around it.
			Source.TopGridPanel.LayoutPadding = 8;
			Source.TopGridPanel.BoundsRequestMaximum = new Size32(330, 96).ScaleCopy();
			
			Source.PathLabel.LayoutMargin = 4.ScaleX();
			Source.PathField.LayoutMargin = 4.ScaleX();

			// The path field's text padding is whatever the next advice returns, plus one.
			Source.PathField.TextPaddingAdvice += (v, n) => n(v) + 1;
			Source.PathField.SizeRequestMinimum = new Size32(256, 0).ScaleCopy();
			Source.PathField.TrailTextEffects = Brush.FromGray(192.0);
			
			Source.KindLabel.LayoutMargin = 4.ScaleX();
			
			Source.KindListButton.LayoutMargin = 4.ScaleX();
			Source.KindListButton.SizeRequestMinimum = new Size32(256, 0).ScaleCopy();
			
			new CairoBackgroundExtender() {
				Source = Source.BrowsePanel,
				BorderWidth = new Padding32(0, 1, 0, 1),
				BorderBrush = CairoTheme.Brush(160.0, 16.0),
			};
			
			// The origin tab bar container gets a resize rule built with a scaled 6×6 size and a
			// compressed width of 144.
			var sizeRule = new XStackResizeExtender(new Size32(6, 6).ScaleCopy()) {
				Source = Source.OriginTabBarContainer,
				CompressedSize = new Size32(144, 0).ScaleCopy(),
			};
			
			new CairoStackBorderExtender() {
				Source = Source.OriginTabBarContainer,
				BorderWidth = 1,
				BorderBrush = CairoTheme.Brush(160.0, 16.0),
			};
			
			// The tab bar scroll view is made borderless, so it draws no border of its own inside
			// the container's stack border.
			Source.OriginTabBarScrollView.Borderless = true;

			Source.OriginAddRemoveBar.SetRenderer(new CairoAttachedButtonBarRenderer() {
				BorderWidth = new Padding32(0, 1, 0, 0),
			});
			
			Source.AddOriginButton.SetRenderer(new CairoAttachedButtonBarButtonRenderer { });
			// The add and remove buttons reuse the cached plus and minus masks, so the same
			// surfaces are shared wherever else those masks are used.
			Source.AddOriginButton.Image = CairoRadioActionButtonRenderer.CreateImage(CairoStockImages.PlusAlphaMask);

			Source.RemoveOriginButton.SetRenderer(new CairoAttachedButtonBarButtonRenderer { });
			Source.RemoveOriginButton.Image = CairoRadioActionButtonRenderer.CreateImage(CairoStockImages.MinusAlphaMask);
			
			Source.OptionPanel.LayoutMargin = new Padding32(12, 12, 12, 0).ScaleCopy();
			Source.OptionPanel.LayoutPadding = 8.ScaleX();
			
			new CairoBackgroundExtender() {
				// The option panel is cast to XVisual to assign it as the extender's source.
				Source = (XVisual)Source.OptionPanel,
				BackBrush = CairoTheme.Brush(256.0, 64.0),
				BorderBrush = CairoTheme.Brush(192.0, 24.0),
				BorderWidth = 1,
			};
			
			Source.BusyIndicator.SizeRequestMinimum = new Size32(16, 16).ScaleCopy();
			Source.BusyIndicator.LayoutMargin = new Padding32(12, 0, 0, 0).ScaleCopy();
			
			Source.Size = new Size32(720, 500).ScaleCopy();
			
			new CairoModalParentExtender() {
				Source = Source.BrowsePanel,
			};
			
			// A themed background is put on the whole dialog.
			new CairoBackgroundExtender() {
				Source = (XVisual)Source,
				BackBrush = CairoTheme.Brush(232.0, 40.0),
			};
		}
	}
}
