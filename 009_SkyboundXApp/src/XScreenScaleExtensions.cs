/*
 * Scales device-independent values by the primary screen's DPI, dividing by 96. Each call reads
 * XScreen.Primary again, so results follow the latest SetConfiguration, which must have included a
 * primary screen. For example, at 144 DPI, 10.ScaleX() gives 15.
 */
namespace Skybound.XApp
{
	/// <summary>
	/// Provides extension methods that operate, primarily, on primitive types and
	/// are related to screen scaling.
	/// </summary>
	public static class XScreenScaleExtensions
	{
		public static int ScaleX(this int value)
		{
			return XScreen.Primary.ScaleX(value);
		}

		public static int ScaleY(this int value)
		{
			return XScreen.Primary.ScaleY(value);
		}

		public static Size32 ScaleCopy(this Size32 size)
		{
			return XScreen.Primary.Scale(size);
		}

		public static SizeD ScaleCopy(this SizeD size)
		{
			// The float overloads keep fractions, whereas the integer ones truncate: 7 at 144 DPI
			// gives 10 after truncating 10.5.
			return new SizeD(
				XScreen.Primary.ScaleX((float)size.Width),
				XScreen.Primary.ScaleY((float)size.Height));
		}

		public static Padding32 ScaleCopy(this Padding32 padding)
		{
			var screen = XScreen.Primary;
			return new Padding32(
				screen.ScaleX(padding.Left),
				screen.ScaleY(padding.Top),
				screen.ScaleX(padding.Right),
				screen.ScaleY(padding.Bottom));
		}

		/// <summary>
		/// Horizontal scaling fills the left and right sides of the padding, and vertical scaling
		/// fills the top and bottom.
		/// </summary>
		public static Padding32 ScaleCopy(this int value)
		{
			int x = XScreen.Primary.ScaleX(value), y = XScreen.Primary.ScaleY(value);
			return new Padding32(x, y, x, y);
		}

		public static RectRadiusD ScaleCopy(this RectRadiusD radius)
		{
			return new RectRadiusD(radius.TopLeft.ScaleCopy(),
				radius.TopRight.ScaleCopy(),
				radius.BottomLeft.ScaleCopy(),
				radius.BottomRight.ScaleCopy());
		}
	}
}
