/*
 * Describes raw pixel memory for an effect: its format, the pointer to its first byte, the bytes
 * per row and its pixel size. It keeps the pointer only and never allocates or frees memory.
 */
using System;

namespace Skybound.Cairo
{
	/// <summary>Describes a bitmap to which an effect will be applied.</summary>
	public struct BitmapSlice
	{
		public BitmapSlice(PixelFormat pixelFormat, IntPtr scan0, int stride, int width, int height)
			: this()
		{
			this.PixelFormat = pixelFormat;
			this.Scan0 = scan0;
			this.Stride = stride;
			this.Width = width;
			this.Height = height;
		}

		public PixelFormat PixelFormat { get; private set; }

		public IntPtr Scan0 { get; private set; }

		public int Stride { get; private set; }

		public int Width { get; private set; }

		public int Height { get; private set; }
	}
}
