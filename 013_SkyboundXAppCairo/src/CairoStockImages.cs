/*
 * Supplies cached A8 alpha masks of plus and minus shapes for use as button images. Each getter
 * draws its surface on first access, filling the rectangles with solid black at a 2x DPI pixel
 * scale. Later calls return that same stored instance.
 */
using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
	public static class CairoStockImages
	{
		private static ImageSurface _PlusAlphaMask;

		public static ImageSurface PlusAlphaMask
		{
			get {
				if(_PlusAlphaMask == null) {
					_PlusAlphaMask = new ImageSurface(PixelFormat.A8, 32, 32).SetPixelScaleForDpi(2);
					
					using(DrawingContext cairo = new DrawingContext(_PlusAlphaMask)) {
						// On the 32×32 canvas the bars span 6 to 26 along one axis and 14 to 18
						// across the other, so the cross is centred on 16.
						cairo.AddRect(6, 14, 20, 4);
						cairo.AddRect(14, 6, 4, 20);
						
						cairo.Fill(Brush.Black);
					}
				}
				
				return _PlusAlphaMask;
			}
		}

		private static ImageSurface _PlusAlphaMaskLessPadding;

		public static ImageSurface PlusAlphaMaskLessPadding
		{
			get {
				if(_PlusAlphaMaskLessPadding == null) {
					// This is the same 20-unit cross on a 24×24 canvas, with a 2-unit margin
					// instead of 6 (bars at 2 to 22 and 10 to 14).
					_PlusAlphaMaskLessPadding = new ImageSurface(PixelFormat.A8, 24, 24).SetPixelScaleForDpi(2);
					
					using(DrawingContext cairo = new DrawingContext(_PlusAlphaMaskLessPadding)) {
						cairo.AddRect(2, 10, 20, 4);
						cairo.AddRect(10, 2, 4, 20);
						
						cairo.Fill(Brush.Black);
					}
				}
				
				return _PlusAlphaMaskLessPadding;
			}
		}

		private static ImageSurface _MinusAlphaMask;

		public static ImageSurface MinusAlphaMask
		{
			get {
				if(_MinusAlphaMask == null) {
					_MinusAlphaMask = new ImageSurface(PixelFormat.A8, 32, 32).SetPixelScaleForDpi(2);
					
					using(DrawingContext cairo = new DrawingContext(_MinusAlphaMask)) {
						// Only the horizontal bar of the plus is drawn, so it lines up with
						// PlusAlphaMask.
						cairo.AddRect(6, 14, 20, 4);
						
						cairo.Fill(Brush.Black);
					}
				}
				
				return _MinusAlphaMask;
			}
		}
	}
}
