using System;

namespace Skybound.Cairo
{
	/// <summary>
	/// Base class of effects that compute 32-bit pixels (premultiplied ARGB, as
	/// <see cref="PixelFormat.Argb32"/>) from other pixels.
	/// </summary>
	public abstract class BitmapEffect
	{
		/// <summary>
		/// Applies the effect in place to <paramref name="area"/> of <paramref name="surface"/>,
		/// clipped to the surface.
		/// </summary>
		public void Apply(ImageSurface surface, Rect32 area)
		{
			area = area.IntersectCopy(new Rect32(0, 0, surface.Width, surface.Height));
			if (area.Width <= 0 || area.Height <= 0)
				return;

			surface.Flush();
			var slice = GetSlice(surface, area);
			PreclippedApply(slice, slice);
			surface.MarkDirty();
		}

		static unsafe BitmapSlice GetSlice(ImageSurface surface, Rect32 area)
		{
			IntPtr scan0 = new IntPtr((byte*)surface.GetDataPointer() + area.Y * surface.Stride + area.X * 4);
			return new BitmapSlice(surface.Format, scan0, surface.Stride, area.Width, area.Height);
		}

		/// <summary>
		/// Computes <paramref name="dest"/> from <paramref name="source"/>; both have the same
		/// size, and may be the same pixels.
		/// </summary>
		protected abstract void PreclippedApply(BitmapSlice source, BitmapSlice dest);
	}
}
