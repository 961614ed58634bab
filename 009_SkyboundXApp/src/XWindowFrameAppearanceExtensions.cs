/*
 * Tells a frame appearance's family by masking off its low four bits and comparing what remains
 * with a base value.
 */
namespace Skybound.XApp
{
	public static class XWindowFrameAppearanceExtensions
	{
		public static bool IsWindows(this XWindowFrameAppearance self)
		{
			return (self & (XWindowFrameAppearance)~0x0F) == XWindowFrameAppearance.WindowsClassic;
		}

		public static bool IsApple(this XWindowFrameAppearance self)
		{
			return (self & (XWindowFrameAppearance)~0x0F) == XWindowFrameAppearance.AppleOSX;
		}
	}
}
