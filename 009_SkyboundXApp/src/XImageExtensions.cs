/*
 * Builds composite images from delegates: AlternateForFlags returns an image that keeps the
 * original's size but draws a second image when given theme flags are present.
 */
using System;

namespace Skybound.XApp
{
	public static class XImageExtensions
	{
		/// <summary>
		/// Adapts a size function and a draw delegate to IXImage. Each Size read calls the size
		/// delegate again, so the size is not cached.
		/// </summary>
		private sealed class AnonymousImage : IXImage
		{
			private readonly Func<Size32> _GetSize;
			private readonly Action<object, RectD, double, XThemeFlags> _Draw;

			public AnonymousImage(Func<Size32> getSize, Action<object, RectD, double, XThemeFlags> draw)
				: base()
			{
				this._GetSize = getSize;
				this._Draw = draw;
			}

			public Size32 Size
			{
				get
				{
					return this._GetSize();
				}
			}

			public void Draw(object drawingSurface, RectD bounds, double alpha, XThemeFlags flags)
			{
				_Draw(drawingSurface, bounds, alpha, flags);
			}
		}

		/// <summary>
		/// The alternate is drawn only when every bit of flagsForAlternate is present. It receives
		/// just those bits rather than the full flags. With flagsForAlternate = A|B, flags A|B|C
		/// draws the alternate with A|B, while flags A alone draws the original. Size always comes
		/// from the original.
		/// </summary>
		public static IXImage AlternateForFlags(this IXImage original, XThemeFlags flagsForAlternate, IXImage alternate)
		{
			Require.NotNull(original, nameof(original));
			Require.NotNull(alternate, nameof(alternate));
			return new AnonymousImage(
				getSize: () => original.Size,

				draw: (surface, bounds, alpha, flags) =>
				{
					if ((flags & flagsForAlternate) == flagsForAlternate)
					{
						alternate.Draw(surface, bounds, alpha, flagsForAlternate);
					}
					else
					{
						original.Draw(surface, bounds, alpha, flags);
					}
				});
		}
	}
}
