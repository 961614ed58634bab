/*
 * Styles a storage tree/list pair once initialization completes. It sets the error text's padding
 * and gray colour, gives the file scroll view a resize rule with a 212-unit compressed width and a
 * one-unit stack border, and marks the pair as a modal parent. It also sets scaled list item
 * padding.
 */
using System;
using Skybound.Responsive;
using Skybound.XApp.Storage;

namespace Skybound.XApp.Cairo
{
	public class CairoStorageTreeListPairRenderer<TStorageTreeListPair> : XViewRenderer<TStorageTreeListPair>
		where TStorageTreeListPair : XStorageTreeListPair
	{
		[EventHandler]
		protected virtual void InitializationComplete(object sender, EventArgs e)
		{
			Source.FileListViewError.TextPadding = new Padding32(6, 4, 6, 4).ScaleCopy();
			Source.FileListViewError.TextEffects = Brush.FromGray(128.0);
			
			// The file scroll view gets a resize rule with a scaled 6×6 size and a scaled
			// compressed width of 212.
			var sizeRule = new XStackResizeExtender(new Size32(6, 6).ScaleCopy()) {
				Source = Source.FileScrollView,
				CompressedSize = new Size32(212, 0).ScaleCopy(),
			};
			
			new CairoStackBorderExtender() {
				Source = Source.FileScrollView,
				BorderWidth = 1,
				BorderBrush = CairoTheme.Brush(192.0, 24.0),
			};
			
			new CairoModalParentExtender() {
				Source = Source,
			};
			
			Source.FileListView.ItemHandler.ItemPadding = new Padding32(5, 2, 5, 2).ScaleCopy();
		}
	}
}
