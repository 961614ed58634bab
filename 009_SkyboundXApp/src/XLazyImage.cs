/*
 * Defers creating an image until its Size or Draw is first used, then forwards both to the single
 * created instance.
 */
using System;

namespace Skybound.XApp
{
	public sealed class XLazyImage : IXImage
	{
		private Lazy<IXImage> LazyImage;

		public XLazyImage(Func<IXImage> imageFactory)
		{
			// Lazy<T> runs the factory at most once and shares the result between Size and Draw.
			this.LazyImage = new Lazy<IXImage>(imageFactory);
		}

		public Size32 Size
		{
            get { return this.LazyImage.Value.Size; }
		}

		public void Draw(object drawingSurface, RectD bounds, double alpha = 256, XThemeFlags flags = XThemeFlags.None)
		{
			this.LazyImage.Value.Draw(drawingSurface, bounds, alpha, flags);
		}
	}
}
