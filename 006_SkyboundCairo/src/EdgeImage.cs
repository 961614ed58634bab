using System;

namespace Skybound.Cairo
{
	/// <summary>Defines an image where portions can be scaled independently.</summary>
	public sealed class EdgeImage
	{
		/// <summary>Initializes a new instance of the <see cref="EdgeImage"/> class.</summary>
		public EdgeImage(ImageSurface surface, int left, int top, int right, int bottom)
		{
			if (left < 0 || top < 0 || right < 0 || bottom < 0) 
				throw new Exception("Either left, top, right or bottom was less than zero.");
			// Borders may meet but not overlap, so every center part has width and height of zero
			// or more.
			if (left + right > surface.Width || top + bottom > surface.Height)
				throw new Exception("left + right or top + bottom was greater than the size of the surface..");

			this.Surface = surface;
			// Each part shares pixel memory with the surface through an offset pointer and the
			// full stride, so the surface must outlive the parts.
			TopCenter = (SubSurface(surface, left, 0, surface.Width - left - right, top));
			BottomCenter = (SubSurface(surface, left, surface.Height - bottom, surface.Width - left - right, bottom));
			MiddleLeft = (SubSurface(surface, 0, top, left, surface.Height - top - bottom));
			MiddleRight = (SubSurface(surface, surface.Width - right, top, right, surface.Height - top - bottom));
			MiddleCenter = (SubSurface(surface, left, top, surface.Width - left - right, surface.Height - top - bottom));
		}

		private static ImageSurface SubSurface(ImageSurface surface, int x, int y, int width, int height)
		{
			// Keeping the parent stride lets a narrow part step from row to row within the larger
			// image.
			return new ImageSurface(surface.Format, width, height, surface.Stride, GetDataPointer(surface, x, y));
		}

		private static unsafe IntPtr GetDataPointer(ImageSurface surface, int x, int y)
		{
			// Argb32 and Rgb24 both use 4 bytes per pixel; any other format is treated as 1 byte per
			// pixel.
			int bytesPerPixel = (surface.Format == Cairo.PixelFormat.Argb32 || surface.Format == PixelFormat.Rgb24) ? 4 : 1;
			return new IntPtr((byte*)surface.GetDataPointer() + y * surface.Stride + x * bytesPerPixel);
		}

		/// <summary>Creates an <see cref="EdgeImage"/> for which the center is transparent.</summary>
		public static EdgeImage CreateShadow(int depth, ColorD color)
		{
			return CreateShadow(depth, color, RectRadiusD.Empty);
		}

		/// <summary>Creates an <see cref="EdgeImage"/> for which the center is transparent.</summary>
		public static EdgeImage CreateShadow(int depth, ColorD color, RectRadiusD radius)
		{
			if (depth < 0) throw new ArgumentOutOfRangeException("depth");

			// Only one pixel is needed to represent the whole thing in this case.
			if (depth == 0)
			{
				var surface = new ImageSurface(PixelFormat.Argb32, 1, 1);
				using (var ctx = new DrawingContext(surface))
					ctx.Paint(color);
				return new EdgeImage(surface, 0, 0, 0, 0);
			}
			else
			{
				// The surface is three depths square: a border of one depth on each side around a
				// center one depth wide.
				var surface = new ImageSurface(PixelFormat.Argb32, depth * 3, depth * 3);
				using (var ctx = new DrawingContext(surface))
				{
					// The shape is inset by half a depth so the blur of half a depth has room to
					// fade within the border; with depth 8 the rectangle runs from 4 to 20 inside
					// a 24-pixel image.
					ctx.AddRoundRect(new RectD(depth / 2d, depth / 2d, depth * 2d, depth * 2d), radius);
					ctx.SetSource(color);
					ctx.FillBlur(depth / 2, depth / 2);
				}
				// Slicing one depth from each side leaves the blurred edges in the border parts.
				return new EdgeImage(surface, depth, depth, depth, depth);
			}
		}

		/// <summary>Gets the surface backing this edge image.</summary>
		public ImageSurface Surface { get; private set; }

		/// <summary>Gets the top row dimension.</summary>
		public int TopSlice { get { return TopCenter.Height; } }

		/// <summary>Gets the bottom row dimension.</summary>
		public int BottomSlice { get { return BottomCenter.Height; } }

		/// <summary>Gets the left column dimension.</summary>
		public int LeftSlice { get { return MiddleLeft.Width; } }

		/// <summary>Gets the right column dimension.</summary>
		public int RightSlice { get { return MiddleRight.Width; } }

		/// <summary>Gets the top center image portion.</summary>
		public ImageSurface TopCenter { get; private set; }

		/// <summary>Gets the bottom center image portion.</summary>
		public ImageSurface BottomCenter { get; private set; }

		/// <summary>Gets the middle left image portion.</summary>
		public ImageSurface MiddleLeft { get; private set; }

		/// <summary>Gets the middle right image portion.</summary>
		public ImageSurface MiddleRight { get; private set; }

		/// <summary>Gets the middle center image portion.</summary>
		public ImageSurface MiddleCenter { get; private set; }

		/// <summary>Draws the image.</summary>
		/// <param name="context">The context to use for drawing.</param>
		/// <param name="bounds">The bounds to draw the image in.</param>
		public void Draw(DrawingContext context, RectD bounds)
		{
			// At the natural size the surface is painted in one call, skipping the nine-part
			// assembly.
			if (bounds.Size == Surface.GetSizeOrEmpty())
				context.PaintSurface(Surface, bounds.X, bounds.Y);
			else
				Draw(context, bounds, EdgeImageMask.All, 256);
		}

		/// <summary>Fills the current path with the specified portion of the edge image.</summary>
		private void FillUsingAlpha(DrawingContext context, EdgeImageMask mask, RectD bounds, double alpha)
		{
			// 256 means fully opaque, so a plain fill is used; below that, the clip and paint path
			// applies the opacity.
			if (alpha >= 256)
			{
				context.AddRect(GetRect(mask, bounds));
				context.Fill();
			}
			else
			{
				// Save and Restore bound the clip to this one part so the following parts are not
				// clipped by it.
				context.Save();
				context.AddRect(GetRect(mask, bounds));
				context.Clip();
				context.Paint(alpha);
				context.Restore();
			}
		}

		/// <summary>Draws the image.</summary>
		/// <param name="context">The context to use for drawing.</param>
		/// <param name="bounds">The bounds to draw the image in.</param>
		/// <param name="images">The parts of the image to draw.</param>
		/// <param name="alpha">The opacity to use for drawing the image (0-256).</param>
		public void Draw(DrawingContext context, RectD bounds, EdgeImageMask images, double alpha)
		{
			if ((images & EdgeImageMask.TopLeft) == EdgeImageMask.TopLeft)
			{
				// Corners draw from the whole surface, aligned so the matching corner of the
				// source meets the corner of the bounds.
				context.SetSource(Surface, bounds.X, bounds.Y);
				FillUsingAlpha(context, EdgeImageMask.TopLeft, bounds, alpha);
			}

			if ((images & EdgeImageMask.TopRight) == EdgeImageMask.TopRight)
			{
				context.SetSource(Surface, bounds.Right - Surface.Width, bounds.Y);
				FillUsingAlpha(context, EdgeImageMask.TopRight, bounds, alpha);
				context.Fill();
			}

			if ((images & EdgeImageMask.BottomRight) == EdgeImageMask.BottomRight)
			{
				context.SetSource(Surface, bounds.Right - Surface.Width, bounds.Bottom - Surface.Height);
				FillUsingAlpha(context, EdgeImageMask.BottomRight, bounds, alpha);
				context.Fill();
			}

			if ((images & EdgeImageMask.BottomLeft) == EdgeImageMask.BottomLeft)
			{
				context.SetSource(Surface, bounds.X, bounds.Bottom - Surface.Height);
				FillUsingAlpha(context, EdgeImageMask.BottomLeft, bounds, alpha);
				context.Fill();
			}

			if ((images & EdgeImageMask.TopCenter) == EdgeImageMask.TopCenter)
			{
				context.SetSource(TopCenter, bounds.X + LeftSlice, bounds.Y);
				// Repeat tiles the edge and center parts across the stretched region instead of
				// scaling them.
				context.GetSource().Extend = PatternExtend.Repeat;
				FillUsingAlpha(context, EdgeImageMask.TopCenter, bounds, alpha);
				context.Fill();
			}

			if ((images & EdgeImageMask.BottomCenter) == EdgeImageMask.BottomCenter)
			{
				context.SetSource(BottomCenter, bounds.X + LeftSlice, bounds.Bottom - BottomSlice);
				context.GetSource().Extend = PatternExtend.Repeat;
				FillUsingAlpha(context, EdgeImageMask.BottomCenter, bounds, alpha);
				context.Fill();
			}

			if ((images & EdgeImageMask.MiddleLeft) == EdgeImageMask.MiddleLeft)
			{
				context.SetSource(MiddleLeft, bounds.X, bounds.Y + TopSlice);
				context.GetSource().Extend = PatternExtend.Repeat;
				FillUsingAlpha(context, EdgeImageMask.MiddleLeft, bounds, alpha);
				context.Fill();
			}

			if ((images & EdgeImageMask.MiddleRight) == EdgeImageMask.MiddleRight)
			{
				context.SetSource(MiddleRight, bounds.Right - RightSlice, bounds.Y + TopSlice);
				context.GetSource().Extend = PatternExtend.Repeat;
				FillUsingAlpha(context, EdgeImageMask.MiddleRight, bounds, alpha);
				context.Fill();
			}

			if ((images & EdgeImageMask.MiddleCenter) == EdgeImageMask.MiddleCenter)
			{
				context.SetSource(MiddleCenter, bounds.X + LeftSlice, bounds.Y + TopSlice);
				context.GetSource().Extend = PatternExtend.Repeat;
				FillUsingAlpha(context, EdgeImageMask.MiddleCenter, bounds, alpha);
				context.Fill();
			}
		}

		/// <summary>Gets an image of the <see cref="EdgeImage"/> scaled to a specific size.</summary>
		/// <param name="imageSize">The size of the image to generate.</param>
		/// <returns>An image of the <see cref="EdgeImage"/> scaled appropriately.</returns>
		public ImageSurface GetImage(Size32 imageSize)
		{
			var surface = new ImageSurface(Cairo.PixelFormat.Argb32, imageSize.Width, imageSize.Height);
			using (var ctx = new DrawingContext(surface))
				Draw(ctx, new RectD(0, 0, imageSize.Width, imageSize.Height));
			return surface;
		}

		/// <summary>Gets an image of a subset of the <see cref="EdgeImage"/>.</summary>
		/// <param name="images">The images to include in the returned image.</param>
		/// <returns>An image of a subset of the <see cref="EdgeImage"/>.</returns>
		public ImageSurface GetImage(EdgeImageMask images)
		{
			// Joins the left and right columns side by side without the center between them.
			if (images == (EdgeImageMask.MiddleLeft | EdgeImageMask.MiddleRight))
			{
				var image = new ImageSurface(Cairo.PixelFormat.Argb32, LeftSlice + RightSlice, Surface.Height - (TopSlice + BottomSlice));
				using (var ctx = new DrawingContext(image))
				{
					ctx.PaintSurface(Surface, PointD.Empty, new RectD(0, TopSlice, LeftSlice, image.Height));
					ctx.PaintSurface(Surface, new PointD(LeftSlice, 0), new RectD(Surface.Width - RightSlice, TopSlice, RightSlice, image.Height));
				}
				return image;
			}
			else if (images == (EdgeImageMask.TopCenter | EdgeImageMask.BottomCenter))
			{
				var image = new ImageSurface(Cairo.PixelFormat.Argb32, Surface.Width - (LeftSlice + RightSlice), TopSlice + BottomSlice);
				using (var ctx = new DrawingContext(image))
				{
					// The source rectangle is as wide as the whole surface, but the target image
					// is only the center width, so the excess falls outside it.
					ctx.PaintSurface(Surface, PointD.Empty, new RectD(LeftSlice, 0, Surface.Width, TopSlice));
					ctx.PaintSurface(Surface, new PointD(0, TopSlice), new RectD(LeftSlice, Surface.Height - BottomSlice, Surface.Width, BottomSlice));
				}
				return image;
			}
			else if (images == (EdgeImageMask.TopLeft | EdgeImageMask.TopRight | EdgeImageMask.BottomLeft | EdgeImageMask.BottomRight))
			{
				// Packs the four corners into one image, each keeping its own size.
				var image = new ImageSurface(Cairo.PixelFormat.Argb32, LeftSlice + RightSlice, TopSlice + BottomSlice);
				using (var ctx = new DrawingContext(image))
				{
					ctx.PaintSurface(Surface, PointD.Empty, new RectD(0, 0, LeftSlice, TopSlice));
					ctx.PaintSurface(Surface, new PointD(LeftSlice, 0), new RectD(Surface.Width - RightSlice, 0, RightSlice, TopSlice));
					ctx.PaintSurface(Surface, new PointD(0, TopSlice), new RectD(0, Surface.Height - BottomSlice, LeftSlice, BottomSlice));
					ctx.PaintSurface(Surface, new PointD(LeftSlice, TopSlice), new RectD(Surface.Width - RightSlice, Surface.Height - BottomSlice, RightSlice, BottomSlice));
				}
				return image;
			}
			else
				return new ImageSurface(Surface, PixelFormat.Argb32, GetRect(images));
		}

		/// <summary>Gets the size of a portion of the <see cref="EdgeImage"/>.</summary>
		public RectD GetRect(EdgeImageMask images)
		{
			return GetRect(images, Surface.GetRectOrEmpty());
		}

		/// <summary>
		/// Rectangles are laid out within destRect's size, then moved to its location; edge and
		/// center spans grow with destRect while the borders keep their slice sizes.
		/// </summary>
		private RectD GetRect(EdgeImageMask images, RectD destRect)
		{
			switch (images)
			{
				case EdgeImageMask.TopLeft: return RectD.FromLTRB(0, 0, LeftSlice, TopSlice).OffsetCopy(destRect.Location);
				case EdgeImageMask.TopCenter: return RectD.FromLTRB(LeftSlice, 0, destRect.Width - RightSlice, TopSlice).OffsetCopy(destRect.Location);
				case EdgeImageMask.TopRight: return RectD.FromLTRB(destRect.Width - RightSlice, 0, destRect.Width, TopSlice).OffsetCopy(destRect.Location);
				case EdgeImageMask.Top: return RectD.FromLTRB(0, 0, destRect.Width, TopSlice).OffsetCopy(destRect.Location);
				case EdgeImageMask.MiddleLeft: return RectD.FromLTRB(0, TopSlice, LeftSlice, destRect.Height - BottomSlice).OffsetCopy(destRect.Location);
				case EdgeImageMask.MiddleCenter: return RectD.FromLTRB(LeftSlice, TopSlice, destRect.Width - RightSlice, destRect.Height - BottomSlice).OffsetCopy(destRect.Location);
				case EdgeImageMask.MiddleRight: return RectD.FromLTRB(destRect.Width - RightSlice, TopSlice, destRect.Width, destRect.Height - BottomSlice).OffsetCopy(destRect.Location);
				case EdgeImageMask.Middle: return RectD.FromLTRB(0, TopSlice, destRect.Width, destRect.Height - BottomSlice).OffsetCopy(destRect.Location);
				case EdgeImageMask.BottomLeft: return RectD.FromLTRB(0, destRect.Height - BottomSlice, LeftSlice, destRect.Height).OffsetCopy(destRect.Location);
				case EdgeImageMask.BottomCenter: return RectD.FromLTRB(LeftSlice, destRect.Height - BottomSlice, destRect.Width - RightSlice, destRect.Height).OffsetCopy(destRect.Location);
				case EdgeImageMask.BottomRight: return RectD.FromLTRB(destRect.Width - RightSlice, destRect.Height - BottomSlice, destRect.Width, destRect.Height).OffsetCopy(destRect.Location);
				case EdgeImageMask.Bottom: return RectD.FromLTRB(0, destRect.Height - BottomSlice, destRect.Width, destRect.Height).OffsetCopy(destRect.Location);
				// Combinations without a case here give an empty rectangle.
				default: return Rect32.Empty;
			}
		}
	}
}
