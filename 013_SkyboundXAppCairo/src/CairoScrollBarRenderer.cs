/*
 * Paints a scroll bar. The whole bounds are filled with the track brush. The thumb is drawn on
 * top, shrunk across the bar's thickness, as a rectangle on Windows or as a capsule on other
 * platforms. Triangular arrows are then centred in whichever step buttons have area. Each of the
 * three brushes falls back to a shared static default while its own field is empty. ThemeFlags
 * adds Vertical for vertically oriented sources, and DrawContent reads that flag to choose the
 * axis, the gradient angle and the arrow directions.
 */
using System;
using Skybound.Cairo;
using Skybound.Responsive;

namespace Skybound.XApp.Cairo
{
	public class CairoScrollBarRenderer<TScrollBar> : XVisualRenderer<TScrollBar>, ICairoScrollBarRenderer
		where TScrollBar : XScrollBar
	{
		/// <summary>
		/// The default track brush comes from a callback that checks the platform and
		/// CairoTheme.Dark. A dark theme gets a flat gray of 32. A light theme gets a multi-stop
		/// gradient with alpha set to 0 on non-Windows platforms, and a two-stop gradient at angle
		/// 0 on Windows.
		/// </summary>
		private static readonly Brush DefaultScrollBarTrackBrush = Brush.MakeDynamic(
			(_) => {
				if(Environment.OSVersion.Platform != PlatformID.Win32NT) {
					return ((CairoTheme.Dark) ? Brush.FromGray(32.0) : Brush.MakeGradient(Brush.FromGray(232.0), .1, Brush.FromGray(248.0), .9, Brush.FromGray(250.0), Brush.FromGray(237.0)).SetAlpha(0.0));
				}
				else {
					return ((CairoTheme.Dark) ? Brush.FromGray(32.0) : Brush.MakeGradient(Brush.FromGray(248.0), Brush.FromGray(256.0)).SetAngle(0));
				}
			}, null
		);
		
		private static readonly Brush DefaultScrollBarThumbBrush = CairoTheme.Brush(160.0, 192.0, 64.0, 256.0);

		private static readonly Brush DefaultScrollBarArrowsBrush = CairoTheme.Brush(160.0, 192.0, 64.0, 256.0);
		
		/// <summary>
		/// An empty value in any of these fields means the matching property returns its static
		/// default, so assigning an empty brush restores the default.
		/// </summary>
		private Brush _ScrollBarTrackBrush, _ScrollBarThumbBrush, _ScrollBarArrowsBrush;

		public Brush ScrollBarTrackBrush
		{
			get {
				return ((_ScrollBarTrackBrush.IsEmpty) ? DefaultScrollBarTrackBrush : _ScrollBarTrackBrush);
			}
			set {
				_ScrollBarTrackBrush = value;
			}
		}
		

		public Brush ScrollBarThumbBrush
		{
			get {
				return ((_ScrollBarThumbBrush.IsEmpty) ? DefaultScrollBarThumbBrush : _ScrollBarThumbBrush);
			}
			set {
				_ScrollBarThumbBrush = value;
			}
		}
		

		public Brush ScrollBarArrowsBrush
		{
			get {
				return ((_ScrollBarArrowsBrush.IsEmpty) ? DefaultScrollBarArrowsBrush : _ScrollBarArrowsBrush);
			}
			set {
				_ScrollBarArrowsBrush = value;
			}
		}
		

		public override XThemeFlags ThemeFlags
		{
			get {
				XThemeFlags flags = base.ThemeFlags;
				
				// The base.Source check guards the Orientation read while no source is attached;
				// in that case only the base flags are returned.
				if(base.Source != null && Source.Orientation == XOrientation.Vertical) {
					flags |= XThemeFlags.Vertical;
				}
				
				return flags;
			}
		}

		[EventHandler]
		protected virtual void DrawContent(object sender, XDrawEventArgs e)
		{
			// vert is true when ThemeFlags lack Vertical, that is for a horizontal bar; every
			// branch below follows that meaning.
			bool vert = !ThemeFlags.IsVertical();
			
			DrawingContext cairo = e.Context();
			
			Rect32 upRect = e.TranslateFromLocal(Source.UpButton.OffsetBounds);
			Rect32 dnRect = e.TranslateFromLocal(Source.DownButton.OffsetBounds);
			
			// The track is filled first so that the thumb and arrows paint over it; its gradient
			// is turned to -90 when vert is true and to 0 otherwise.
			cairo.FillRect((ScrollBarTrackBrush.SetAngle((vert) ? -90 : 0)), e.Bounds);
			
			Rect32 thumbRect = e.TranslateFromLocal(Source.Thumb.OffsetBounds);
			
			if(thumbRect.HasArea) {
				const int TRI_RATIO = 4;
				// A quarter of the thumb's thickness is taken off across the bar. For a horizontal
				// thumb 100 wide by 16 high (vert true), tri = 16 / 4 = 4, and Deflate(0, 4)
				// shrinks only the height.
				int tri = (vert) ? thumbRect.Height / TRI_RATIO : thumbRect.Width / TRI_RATIO;
				thumbRect.Deflate((vert) ? 0 : tri, (vert) ? tri : 0);
				// When the up button has an empty size, the thumb is also pulled in by 3 along the
				// bar's length.
				if(upRect.Size == Size32.Empty) thumbRect.Deflate((vert) ? 3 : 0, (vert) ? 0 : 3);
				
				if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
					cairo.AddRect(thumbRect);
				}
				else {
					cairo.AddCapsule(thumbRect, vert);
				}
				
				cairo.Fill(ScrollBarThumbBrush);
			}
			
			// With neither step button visible, drawing stops after the thumb.
			if(!upRect.HasArea && !dnRect.HasArea) return;
			
			// round the arrow base down to a multiple of two for a nicer looking arrow
			double height = (8.ScaleY() / 2) * 2;
			// If the scaled base is 9, the integer halving above gives height 8 and width 8 / 2 +
			// 1 = 5.
			double width = (height / 2 + 1);

			// Horizontal bars (vert true) get West and East arrows, vertical bars get North and
			// South. The half-pixel offsets shift each centre differently per axis.
			if(vert) {
				if(upRect.HasArea) AddTriangle(cairo, upRect.CenterPoint + new PointD(-0.5, 0.5), width, height, Direction.West);
				if(dnRect.HasArea) AddTriangle(cairo, dnRect.CenterPoint + new PointD(-0.5, 0.5), width, height, Direction.East);
			}
			else {
				if(upRect.HasArea) AddTriangle(cairo, upRect.CenterPoint + new PointD(0.5, -0.5), width, height, Direction.North);
				if(dnRect.HasArea) AddTriangle(cairo, dnRect.CenterPoint + new PointD(0.5, -0.5), width, height, Direction.South);
			}
			
			// All arrow subpaths build one path, which this single fill paints.
			cairo.Fill(ScrollBarArrowsBrush);
		}

		private void AddTriangle(DrawingContext context, PointD centerPoint, double width, double height, Direction direction)
		{
			AddTriangle(context, centerPoint, width, height, GetAngleOfRotationFromDirection(direction));
		}
		
		/// <summary>
		/// The unrotated triangle has its tip at (width/2, 0) and its base at x = -width/2,
		/// spanning ±height/2. The points are rotated by the negated angle and then moved to
		/// centerPoint. NewSubPath keeps each triangle from joining the previous one in the shared
		/// path.
		/// </summary>
		private void AddTriangle(DrawingContext context, PointD centerPoint, double width, double height, double angleInRadians)
		{
			Matrix m = new Matrix().Rotate(-angleInRadians);
			
			var p1 = m.TransformPoint(new PointD( width / 2, 0 )) + centerPoint;
			var p2 = m.TransformPoint(new PointD( width / -2, height / 2 )) + centerPoint;
			var p3 = m.TransformPoint(new PointD( width / -2, height / -2 )) + centerPoint;

			context.NewSubPath();
			context.MoveTo(p2);
			context.AddLineTo(p1);
			context.AddLineTo(p3);
			context.ClosePath();
		}

		private void AddHat(DrawingContext context, PointD centerPoint, double width, double height, Direction direction)
		{
			AddHat(context, centerPoint, width, height, GetAngleOfRotationFromDirection(direction));
		}
		
		/// <summary>
		/// Builds a six-point chevron with its point toward +x and arms 3 units thick, rotated and
		/// placed the same way as AddTriangle.
		/// </summary>
		private void AddHat(DrawingContext context, PointD centerPoint, double width, double height, double angleInRadians)
		{
			Matrix m = new Matrix().Rotate(-angleInRadians);
			int thickness = 3;
			
			var p1 = m.TransformPoint(new PointD( width / -2, height / 2 )) + centerPoint;
			var p2 = m.TransformPoint(new PointD( width / 2 - thickness, 0 )) + centerPoint;
			var p3 = m.TransformPoint(new PointD( width / -2, height / -2 )) + centerPoint;
			var p4 = m.TransformPoint(new PointD( width / -2 + thickness, height / -2 )) + centerPoint;
			var p5 = m.TransformPoint(new PointD( width / 2, 0 )) + centerPoint;
			var p6 = m.TransformPoint(new PointD( width / -2 + thickness, height / 2 )) + centerPoint;

			context.NewSubPath();
			context.MoveTo(p1);
			context.AddLineTo(p2);
			context.AddLineTo(p3);
			context.AddLineTo(p4);
			context.AddLineTo(p5);
			context.AddLineTo(p6);
			context.ClosePath();
		}
		
		private double GetAngleOfRotationFromDirection(Direction direction)
		{
			switch(direction) {
				case Direction.North:
					return Math.PI / 2;
				
				case Direction.South:
					return -Math.PI / 2;
				
				case Direction.West:
					return Math.PI;
				
				case Direction.East:
					return 0;
					
				// Any other value is treated as East and gets angle 0.
				default:
					// default to east
					return 0;
			}
		}
	}
}
