/*
 * Draws text through Core Text on Quartz-backed Cairo surfaces, building on the Cairo text
 * runtime. It supplies Core Text font faces and layouts, and DrawText renders a layout's
 * attributed string into the surface's CGContext via AppKit string drawing. Shadows, underlines
 * and strikethroughs have no separate pass.
 */
using System;
using System.Collections;
using AppKit;
using CoreGraphics;
using Foundation;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.TextRendering;

namespace Skybound.XApp.CoreText
{
	public sealed class CoreTextRuntime : Skybound.XApp.Cairo.CairoTextRuntime
	{
		public override IFontFace CreateFontFace(FontAttributes attributes, IDictionary customAttributes)
		{
			// customAttributes is not passed on, so only the standard attributes shape the face.
			return new CoreTextFontFace(attributes);
		}

		public override TextLayout CreateTextLayout()
		{
			return new CoreTextLayout();
		}

		protected override void DrawText(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout)
		{
			CoreTextLayout coreTextLayout = layout as CoreTextLayout;
			// Only a CoreTextLayout can be drawn, because drawing needs its attributed string.
			if (coreTextLayout == null) throw new ArgumentException("layout must be a " + typeof(CoreTextLayout).FullName);
			// A null region means no clipping, while an empty region means nothing is visible, so
			// it returns before touching the surface.
			if (clipRegion != null && clipRegion.IsEmpty) return;
			CGContext cgContext;
			QuartzSurface quartzSurface = context.Target as QuartzSurface;
			Size32 layoutSize;

			if (quartzSurface == null) throw new NotSupportedException("DrawTextLayout only works on QuartzSurface targets.");
			layoutSize = layout.GetSize();

			//fill in the text area with opaque gray
			context.ClipSave(clipRegion);
			// The Source operator replaces the pixels inside the clipped layout rectangle instead
			// of blending over them.
			context.FillRect(Brush.FromGray(gray256: 127, alpha256: 1), new RectD(topLeftOrigin, layoutSize), CompositingOperator.Source);
			context.Restore();

			//get a CGContext
			quartzSurface.Flush();
			// Cairo is flushed first so its pending drawing reaches the surface before Quartz
			// draws on it.
			nint cgContextHandle = quartzSurface.GetCGContext();
			if (cgContextHandle == IntPtr.Zero) throw new InvalidOperationException("Couldn't create CGContext from QuartzSurface.  CGContext=" + cgContextHandle + " status=" + quartzSurface.Status);
			using (cgContext = new CGContext(quartzSurface.GetCGContext()))
			{	
				NSGraphicsContext previousContext;
				CGRect area;

				// Saving state keeps the clip, blend mode and smoothing changes from outlasting
				// this call.
				cgContext.SaveState();
				cgContext.SetBlendMode(CGBlendMode.Normal);

				//clip to the clip region
				if (clipRegion != null)
				{
					foreach (Rect32 rect in clipRegion.EnumRectangles()) cgContext.AddRect(new CGRect(rect.X, rect.Y, rect.Width, rect.Height));
					cgContext.Clip();
				}

				if ((flags & DrawTextFlags.NoAntialiasing) == DrawTextFlags.NoAntialiasing) cgContext.SetShouldSmoothFonts(false);
				previousContext = NSGraphicsContext.CurrentContext;
				// AppKit string drawing targets the current NSGraphicsContext, so the Quartz
				// context is installed here and the previous one is put back afterwards.
				NSGraphicsContext.CurrentContext = NSGraphicsContext.FromGraphicsPort(cgContext.Handle, true);
				// Only the translation of the Cairo matrix is applied: an origin of (10,5) with
				// X0=100, Y0=50 draws at (110,55).
				area = new CGRect(
					(float)(topLeftOrigin.X + context.Matrix.X0),
					(float)(topLeftOrigin.Y + context.Matrix.Y0),
					(float)layoutSize.Width,
					(float)layoutSize.Height);
				coreTextLayout.GetAttributedString().DrawString(area, NSStringDrawingOptions.UsesLineFragmentOrigin);
				NSGraphicsContext.CurrentContext = previousContext;

				cgContext.RestoreState();
			}

			//mark damage
			quartzSurface.MarkDirty();
		}

		protected override void DrawShadows(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout)
		{
			//nop: shadows are integrated into the text layout.
		}

		protected override void DrawUnderlines(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout)
		{
			//nop: underlines are integrated into the text layout.
		}

		protected override void DrawStrikethroughs(DrawingContext context, Region32 clipRegion, DrawTextFlags flags, PointD topLeftOrigin, TextLayout layout)
		{
			//nop: strikethroughs are integrated into the text layout.
		}
	}
}
