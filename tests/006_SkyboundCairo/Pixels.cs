using System.Runtime.InteropServices;
using Skybound.Cairo;

namespace Skybound.Tests.Cairo
{
	static class Pixels
	{
		/// <summary>Reads the premultiplied 0xAARRGGBB pixel at (x, y) of a 32-bit surface.</summary>
		public static uint At(ImageSurface surface, int x, int y)
		{
			surface.Flush();
			return (uint)Marshal.ReadInt32(surface.GetDataPointer(), y * surface.Stride + x * 4);
		}
	}
}
