/*
 * Drawing state for one visual. Location is the visual's origin on the drawing surface, and
 * ClipRegion limits painting. The TranslateFromLocal overloads and GetBounds convert coordinates
 * into that surface space. The DrawText overloads measure, align and draw one text layout through
 * TextRuntime.Default, passing these args as the drawing target. Handlers can set Handled,
 * SuppressDraw and SuppressDrawChildren.
 */
using System.Diagnostics;
using Skybound.TextRendering;

namespace Skybound.XApp
{
	public class XDrawEventArgs : XVisualEventArgs
	{
		PointD _Location;
		Region32 _ClipRegion;

		public XDrawEventArgs(XVisual targetVisual, PointD location, Region32 clipRegion) : base(targetVisual)
		{
			_Location = location;
			_ClipRegion = clipRegion;
		}

		public bool Handled { get; set; }

		public PointD Location
		{
			[DebuggerStepThrough]
			get {return _Location;}
		}

		public RectD Bounds
		{
			[DebuggerStepThrough]
			get {return new RectD(Location, Target.Size.ToSizeD());}
		}

		public Region32 ClipRegion
		{
			[DebuggerStepThrough]
			get {return _ClipRegion;}
		}

		public bool SuppressDrawChildren { get; set; }
		public bool SuppressDraw { get; set; }

		public RectD TranslateFromLocal(RectD localRect)
		{
			localRect.Offset(Location);
			return localRect;
		}

		public Rect32 TranslateFromLocal(Rect32 localRect)
		{
			localRect.Offset(Location.ToPoint32());
			return localRect;
		}

		public Region32 TranslateFromLocal(Region32 localRegion)
		{
			// Offsets a clone, so the caller's region stays where it was.
			return localRegion.Clone().Offset(Location.ToPoint32());
		}

		public RectD GetBounds(XVisual visual)
		{
			// Adds another visual's window offset from Target to Location. For example, a visual
			// at window (50,20) with Target at (40,10) and Location (0,0) gives (10,10).
			RectD r = visual.WindowBounds.ToRectD();
			Point32 p = Target.WindowLocation;
			r.X += Location.X - p.X;
			r.Y += Location.Y - p.Y;
			return r;
		}

		/// <summary>
		/// Empty hooks that subclasses can override.
		/// </summary>
		public virtual void BeforeRaisingEvents() { }
		public virtual void AfterRaisingEvents() { }

		public TextMetrics DrawText(string text, FontAttributes font, PointD origin, TextEffects textEffects)
		{
			return this.DrawText(text, font, origin, textEffects, 0);
		}

		public TextMetrics DrawText(string text, FontAttributes font, PointD origin, TextEffects textEffects, DrawTextFlags flags)
		{
			return this.DrawText(text, font, origin, textEffects, flags, XHorizontalAlignment.Left);
		}
		
		public TextMetrics DrawText(string text, FontAttributes font, PointD origin, TextEffects textEffects, DrawTextFlags flags, XHorizontalAlignment alignment)
		{
			TextMetrics textMetrics = XTextExtensions.GetFontFace(font).MeasureText(text);

			// Shifts origin so it marks the text's left edge. Any alignment other than Left or
			// Center is treated as right-aligned, and the shift is truncated to whole units.
			switch (alignment)
			{
				case XHorizontalAlignment.Left:
					break;

				case XHorizontalAlignment.Center:
					origin.X = origin.X - (int)(textMetrics.Width / 2);
					break;

				default:
					origin.X = origin.X - (int)textMetrics.Width;
					break;
			}

			// One layout per call, sized to the measured text, disposed right after drawing.
			using (TextLayout layout = TextRuntime.Default.CreateTextLayout())
			{
				layout.ReplaceText(0, 0, text);
				layout.LayoutSize = textMetrics.Size.ToSize32();
				layout.DefaultFontAttributes = font;
				layout.DefaultTextEffects = textEffects;
				TextRuntime.Default.DrawTextLayout(this, ClipRegion, flags, origin, layout);
			}

			return textMetrics;
		}

	}
}
