using System;
using System.Linq;
using System.Runtime.InteropServices;
using Skybound.Interop;

namespace Skybound.Cairo
{
	/// <summary>
	/// A cairo drawing context (cairo_t) that draws onto a <see cref="Surface"/>.
	/// </summary>
	/// <remarks>
	/// Brushes, colors, patterns and surfaces are all drawing sources (<see cref="IDrawingSource"/>);
	/// a gradient brush is spread over the area it is painted in: the rectangle, the extents of the
	/// path, or the clip.
	/// </remarks>
	public class DrawingContext : CairoObject, IDrawingContext
	{
		// http://www.cairographics.org/manual/cairo-cairo-t.html

		#region Interop

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_create(HandleRef cairo_surface_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_reference(IntPtr cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_destroy(IntPtr cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern CairoStatus cairo_status(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int cairo_set_user_data(HandleRef cairo_t, IntPtr key, IntPtr user_data, IntPtr destroy);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_get_user_data(HandleRef cairo_t, IntPtr key);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_get_target(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_save(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_restore(HandleRef cairo_t);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_set_source(HandleRef cairo_t, HandleRef cairo_pattern_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_get_source(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_set_source_rgba(HandleRef cairo_t, double red, double green, double blue, double alpha);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_set_source_surface(HandleRef cairo_t, HandleRef cairo_surface_t, double x, double y);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_set_operator(HandleRef cairo_t, CompositingOperator op);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern CompositingOperator cairo_get_operator(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_set_fill_rule(HandleRef cairo_t, FillRule fill_rule);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern FillRule cairo_get_fill_rule(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_set_line_width(HandleRef cairo_t, double width);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern double cairo_get_line_width(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_set_line_cap(HandleRef cairo_t, LineCap line_cap);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_set_dash(HandleRef cairo_t, double[] dashes, int num_dashes, double offset);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_set_matrix(HandleRef cairo_t, Matrix matrix);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_get_matrix(HandleRef cairo_t, Matrix matrix);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_translate(HandleRef cairo_t, double tx, double ty);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_scale(HandleRef cairo_t, double sx, double sy);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_new_path(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_new_sub_path(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_close_path(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_move_to(HandleRef cairo_t, double x, double y);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_line_to(HandleRef cairo_t, double x, double y);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_rel_line_to(HandleRef cairo_t, double dx, double dy);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_curve_to(HandleRef cairo_t, double x1, double y1, double x2, double y2, double x3, double y3);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_rectangle(HandleRef cairo_t, double x, double y, double width, double height);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_arc(HandleRef cairo_t, double xc, double yc, double radius, double angle1, double angle2);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_arc_negative(HandleRef cairo_t, double xc, double yc, double radius, double angle1, double angle2);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr cairo_copy_path(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_append_path(HandleRef cairo_t, IntPtr path);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_path_destroy(IntPtr path);

		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_fill(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_fill_extents(HandleRef cairo_t, out double x1, out double y1, out double x2, out double y2);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_stroke(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_stroke_preserve(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_stroke_extents(HandleRef cairo_t, out double x1, out double y1, out double x2, out double y2);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_clip(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_clip_extents(HandleRef cairo_t, out double x1, out double y1, out double x2, out double y2);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_paint(HandleRef cairo_t);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_paint_with_alpha(HandleRef cairo_t, double alpha);
		[DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void cairo_mask_surface(HandleRef cairo_t, HandleRef cairo_surface_t, double surface_x, double surface_y);

		#endregion

		#region Construction

		static HandleObject.HandleObjectMethods _ObjectMethods = new HandleObject.HandleObjectMethods
		{
			Destroy = cairo_destroy,
			Reference = cairo_reference,
			SetUserData = cairo_set_user_data,
			GetUserData = cairo_get_user_data,
		};

		internal DrawingContext()
		{
		}

		/// <summary>
		/// Creates a context that draws onto <paramref name="target"/>.
		/// </summary>
		public DrawingContext(Surface target)
		{
			AssignHandle(cairo_create(target), true);
		}

		/// <summary>
		/// Wraps a native cairo_t, such as the one cairo hands to a user font.
		/// </summary>
		public static DrawingContext FromHandle(IntPtr cairo_t)
		{
			return HandleObject.GetInstance(cairo_t, () => new DrawingContext()) as DrawingContext;
		}

		internal override HandleObject.HandleObjectMethods ObjectMethods
		{
			get { return _ObjectMethods; }
		}

		#endregion

		#region State

		public override CairoStatus Status
		{
			get { return cairo_status(this); }
		}

		/// <summary>
		/// Gets the surface this context draws onto.
		/// </summary>
		public Surface Target
		{
			get { return Surface.FromHandle(cairo_get_target(this)); }
		}

		/// <summary>
		/// Gets the number of <see cref="Save"/> and ClipSave calls not yet matched by
		/// <see cref="Restore"/>.
		/// </summary>
		public int SaveDepth { get; private set; }

		public void Save()
		{
			cairo_save(this);
			SaveDepth++;
		}

		public void Restore()
		{
			cairo_restore(this);
			SaveDepth--;
		}

		public CompositingOperator CompositingOperator
		{
			get { return cairo_get_operator(this); }
			set { cairo_set_operator(this, value); }
		}

		/// <summary>
		/// Runs <paramref name="action"/> with the compositing operator set to
		/// <paramref name="op"/>, then puts the previous operator back.
		/// </summary>
		public void UsingOperator(CompositingOperator op, Action action)
		{
			var previous = CompositingOperator;
			CompositingOperator = op;
			try
			{
				action();
			}
			finally
			{
				CompositingOperator = previous;
			}
		}

		public FillRule FillRule
		{
			get { return cairo_get_fill_rule(this); }
			set { cairo_set_fill_rule(this, value); }
		}

		public double LineWidth
		{
			get { return cairo_get_line_width(this); }
			set { cairo_set_line_width(this, value); }
		}

		public LineCap LineCap
		{
			set { cairo_set_line_cap(this, value); }
		}

		/// <summary>
		/// Sets the dash pattern of strokes; a style without dashes draws solid lines.
		/// </summary>
		public DashStyle DashStyle
		{
			set
			{
				var dashes = value.Dashes ?? new double[0];
				cairo_set_dash(this, dashes, dashes.Length, value.Offset);
			}
		}

		/// <summary>
		/// Gets or sets the transformation from user space to device space.
		/// </summary>
		public Matrix Matrix
		{
			get
			{
				var matrix = new Matrix();
				cairo_get_matrix(this, matrix);
				return matrix;
			}
			set { cairo_set_matrix(this, value); }
		}

		#endregion

		#region Sources

		/// <summary>
		/// Sets the source from a brush, color, pattern or surface; a gradient brush is spread
		/// over <paramref name="area"/> and a surface is placed at its top left corner. Other
		/// sources go to the handlers registered with <see cref="DrawingSource"/>.
		/// </summary>
		public void SetSource(IDrawingSource source, RectD area)
		{
			if (source is Brush)
				SetSource((Brush)source, area);
			else if (source is ColorD)
				SetSource((ColorD)source);
			else if (source is Pattern)
				cairo_set_source(this, (Pattern)source);
			else if (source is Surface)
				SetSource((Surface)source, area.X, area.Y);
			else if (!DrawingSource.SetSourceOn(source, this, area))
				throw new ArgumentException("The drawing source is not supported: " + source, "source");
		}

		/// <summary>
		/// Sets the source, spreading a gradient over the current clip.
		/// </summary>
		public void SetSource(IDrawingSource source)
		{
			SetSource(source, GetClipExtents());
		}

		void SetSource(Brush brush, RectD area)
		{
			var stops = brush.EnumerateColorStops().ToArray();
			if (stops.Length == 1)
			{
				SetSource(stops[0].Color);
				return;
			}

			// The end point lies in the unit square; the gradient runs to it from the opposite
			// point through the center.
			PointD end = brush.GradientEndPoint;
			using (var pattern = new LinearGradientPattern(
				area.X + (1 - end.X) * area.Width, area.Y + (1 - end.Y) * area.Height,
				area.X + end.X * area.Width, area.Y + end.Y * area.Height, stops))
			{
				cairo_set_source(this, pattern);
			}
		}

		void SetSource(ColorD color)
		{
			cairo_set_source_rgba(this, color.Red / 256.0, color.Green / 256.0, color.Blue / 256.0, color.Alpha / 256.0);
		}

		/// <summary>
		/// Sets the source to <paramref name="surface"/> with its top left corner at (x, y).
		/// </summary>
		public void SetSource(Surface surface, double x, double y)
		{
			cairo_set_source_surface(this, surface, x, y);
		}

		/// <summary>
		/// Sets the source to an opaque gray, from 0 (black) to 256 (white).
		/// </summary>
		public void SetSourceGray(double gray256)
		{
			cairo_set_source_rgba(this, gray256 / 256.0, gray256 / 256.0, gray256 / 256.0, 1);
		}

		public Pattern GetSource()
		{
			return Pattern.FromHandle(cairo_get_source(this));
		}

		#endregion

		#region Paths

		public void NewSubPath()
		{
			cairo_new_sub_path(this);
		}

		public void ClosePath()
		{
			cairo_close_path(this);
		}

		public void MoveTo(double x, double y)
		{
			cairo_move_to(this, x, y);
		}

		public void MoveTo(PointD location)
		{
			cairo_move_to(this, location.X, location.Y);
		}

		public void AddLineTo(double x, double y)
		{
			cairo_line_to(this, x, y);
		}

		public void AddLineTo(PointD endpoint)
		{
			cairo_line_to(this, endpoint.X, endpoint.Y);
		}

		public void AddLineToRel(double dx, double dy)
		{
			cairo_rel_line_to(this, dx, dy);
		}

		public void AddRect(double x, double y, double width, double height)
		{
			cairo_rectangle(this, x, y, width, height);
		}

		public void AddRect(RectD rect)
		{
			cairo_rectangle(this, rect.X, rect.Y, rect.Width, rect.Height);
		}

		/// <summary>
		/// Adds an arc from angle1 to angle2 (radians, clockwise on screen).
		/// </summary>
		public void AddArc(double centerX, double centerY, double radius, double angle1, double angle2)
		{
			cairo_arc(this, centerX, centerY, radius, angle1, angle2);
		}

		/// <summary>
		/// Adds an arc from angle1 to angle2 (radians, counterclockwise on screen).
		/// </summary>
		public void AddArcNegative(double centerX, double centerY, double radius, double angle1, double angle2)
		{
			cairo_arc_negative(this, centerX, centerY, radius, angle1, angle2);
		}

		/// <summary>
		/// Adds the circle, or ellipse, that fills <paramref name="bounds"/>.
		/// </summary>
		public void AddCircle(RectD bounds)
		{
			var radius = new SizeD(bounds.Width / 2, bounds.Height / 2);
			AddRoundRect(bounds, new RectRadiusD(radius, radius, radius, radius));
		}

		/// <summary>
		/// Adds a rectangle with fully rounded ends: along its length if
		/// <paramref name="vertical"/>, else across it.
		/// </summary>
		public void AddCapsule(RectD bounds, bool vertical)
		{
			AddRoundRect(bounds, vertical ? bounds.Width / 2 : bounds.Height / 2);
		}

		/// <summary>
		/// Adds a rectangle whose corners are rounded by the (elliptical) radii in
		/// <paramref name="radius"/>, each at most half the side it lies on.
		/// </summary>
		public void AddRoundRect(RectD rect, RectRadiusD radius)
		{
			// The control points of a quarter ellipse drawn as one Bezier curve lie this fraction
			// of the radius from the corner.
			const double k = 0.4477152501692;
			SizeD tl = ClampRadius(radius.TopLeft, rect), tr = ClampRadius(radius.TopRight, rect);
			SizeD bl = ClampRadius(radius.BottomLeft, rect), br = ClampRadius(radius.BottomRight, rect);
			double l = rect.X, t = rect.Y, r = rect.X + rect.Width, b = rect.Y + rect.Height;

			cairo_new_sub_path(this);
			cairo_move_to(this, l + tl.Width, t);
			cairo_line_to(this, r - tr.Width, t);
			if (tr.Width > 0 && tr.Height > 0)
				cairo_curve_to(this, r - tr.Width * k, t, r, t + tr.Height * k, r, t + tr.Height);
			cairo_line_to(this, r, b - br.Height);
			if (br.Width > 0 && br.Height > 0)
				cairo_curve_to(this, r, b - br.Height * k, r - br.Width * k, b, r - br.Width, b);
			cairo_line_to(this, l + bl.Width, b);
			if (bl.Width > 0 && bl.Height > 0)
				cairo_curve_to(this, l + bl.Width * k, b, l, b - bl.Height * k, l, b - bl.Height);
			cairo_line_to(this, l, t + tl.Height);
			if (tl.Width > 0 && tl.Height > 0)
				cairo_curve_to(this, l, t + tl.Height * k, l + tl.Width * k, t, l + tl.Width, t);
			cairo_close_path(this);
		}

		public void AddRoundRect(RoundRectD roundRect)
		{
			AddRoundRect(roundRect.Rect, roundRect.Radius);
		}

		static SizeD ClampRadius(SizeD radius, RectD rect)
		{
			return new SizeD(Math.Max(0, Math.Min(radius.Width, rect.Width / 2)), Math.Max(0, Math.Min(radius.Height, rect.Height / 2)));
		}

		#endregion

		#region Filling and stroking

		public void Fill()
		{
			cairo_fill(this);
		}

		/// <summary>
		/// Fills the current path with <paramref name="source"/>, spread over the path's extents.
		/// </summary>
		public void Fill(IDrawingSource source)
		{
			double x1, y1, x2, y2;
			cairo_fill_extents(this, out x1, out y1, out x2, out y2);
			SetSource(source, RectD.FromLTRB(x1, y1, x2, y2));
			cairo_fill(this);
		}

		/// <summary>
		/// Fills <paramref name="rect"/> alone with <paramref name="source"/>.
		/// </summary>
		public void FillRect(IDrawingSource source, RectD rect)
		{
			cairo_new_path(this);
			AddRect(rect);
			SetSource(source, rect);
			cairo_fill(this);
		}

		public void FillRect(IDrawingSource source, double x, double y, double width, double height)
		{
			FillRect(source, new RectD(x, y, width, height));
		}

		public void FillRect(IDrawingSource source, RectD rect, CompositingOperator op)
		{
			UsingOperator(op, () => FillRect(source, rect));
		}

		public void FillRoundRect(IDrawingSource source, RectD rect, RectRadiusD radius)
		{
			cairo_new_path(this);
			AddRoundRect(rect, radius);
			SetSource(source, rect);
			cairo_fill(this);
		}

		/// <summary>
		/// Fills the current path with the current source, blurred by the given radii in pixels.
		/// </summary>
		public void FillBlur(int radiusX, int radiusY)
		{
			double x1, y1, x2, y2;
			cairo_fill_extents(this, out x1, out y1, out x2, out y2);
			Rect32 area = Rect32.FromLTRB((int)Math.Floor(x1), (int)Math.Floor(y1), (int)Math.Ceiling(x2), (int)Math.Ceiling(y2)).InflateCopy(radiusX, radiusY);

			IntPtr path = cairo_copy_path(this);
			cairo_new_path(this);
			if (area.Width <= 0 || area.Height <= 0)
			{
				cairo_path_destroy(path);
				return;
			}

			using (var mask = new ImageSurface(PixelFormat.Argb32, area.Width, area.Height))
			{
				using (var maskContext = new DrawingContext(mask))
				{
					cairo_translate(maskContext, -area.X, -area.Y);
					cairo_append_path(maskContext, path);
					maskContext.FillRule = FillRule;
					maskContext.SetSourceGray(0);
					maskContext.Fill();
				}
				cairo_path_destroy(path);

				new StackBlurEffect(radiusX, radiusY).Apply(mask, new Rect32(0, 0, area.Width, area.Height));
				cairo_mask_surface(this, mask, area.X, area.Y);
			}
		}

		public void Stroke()
		{
			cairo_stroke(this);
		}

		/// <summary>
		/// Strokes the current path with <paramref name="source"/>, spread over the stroke's
		/// extents.
		/// </summary>
		public void Stroke(IDrawingSource source)
		{
			SetStrokeSource(source);
			cairo_stroke(this);
		}

		/// <summary>
		/// Strokes the current path with <paramref name="source"/> and a line of
		/// <paramref name="lineWidth"/>, leaving the line width as it was.
		/// </summary>
		public void Stroke(double lineWidth, IDrawingSource source)
		{
			double previous = LineWidth;
			LineWidth = lineWidth;
			Stroke(source);
			LineWidth = previous;
		}

		/// <summary>
		/// Strokes the current path with <paramref name="source"/> and keeps the path.
		/// </summary>
		public void StrokePreserve(IDrawingSource source)
		{
			SetStrokeSource(source);
			cairo_stroke_preserve(this);
		}

		void SetStrokeSource(IDrawingSource source)
		{
			double x1, y1, x2, y2;
			cairo_stroke_extents(this, out x1, out y1, out x2, out y2);
			SetSource(source, RectD.FromLTRB(x1, y1, x2, y2));
		}

		public void StrokeRect(IDrawingSource source, RectD rect)
		{
			cairo_new_path(this);
			AddRect(rect);
			Stroke(source);
		}

		public void StrokeLine(IDrawingSource source, double x1, double y1, double x2, double y2)
		{
			cairo_new_path(this);
			cairo_move_to(this, x1, y1);
			cairo_line_to(this, x2, y2);
			Stroke(source);
		}

		#endregion

		#region Clipping

		/// <summary>
		/// Intersects the clip with the current path, and clears the path.
		/// </summary>
		public void Clip()
		{
			cairo_clip(this);
		}

		/// <summary>
		/// Saves the state, then clips to the current path; <see cref="Restore"/> ends the clip.
		/// </summary>
		public void ClipSave()
		{
			Save();
			cairo_clip(this);
		}

		/// <summary>
		/// Saves the state, then clips to <paramref name="rect"/>; <see cref="Restore"/> ends the
		/// clip.
		/// </summary>
		public void ClipSave(RectD rect)
		{
			Save();
			cairo_new_path(this);
			AddRect(rect);
			cairo_clip(this);
		}

		/// <summary>
		/// Saves the state, then clips to <paramref name="region"/> (a null or infinite region
		/// leaves the clip as it is); <see cref="Restore"/> ends the clip.
		/// </summary>
		public void ClipSave(Region32 region)
		{
			Save();
			if (region == null || region.IsInfinite)
				return;
			cairo_new_path(this);
			foreach (var rect in region.EnumRectangles())
				AddRect(rect);
			cairo_clip(this);
		}

		RectD GetClipExtents()
		{
			double x1, y1, x2, y2;
			cairo_clip_extents(this, out x1, out y1, out x2, out y2);
			return RectD.FromLTRB(x1, y1, x2, y2);
		}

		#endregion

		#region Painting

		public void Paint()
		{
			cairo_paint(this);
		}

		/// <summary>
		/// Paints the current source with an opacity from 0 (transparent) to 256 (opaque).
		/// </summary>
		public void Paint(double alpha256)
		{
			cairo_paint_with_alpha(this, alpha256 / 256.0);
		}

		/// <summary>
		/// Paints <paramref name="source"/> over the whole clip.
		/// </summary>
		public void Paint(IDrawingSource source)
		{
			SetSource(source);
			cairo_paint(this);
		}

		/// <summary>
		/// Clears <paramref name="rect"/> to transparent.
		/// </summary>
		public void ClearRect(RectD rect)
		{
			Save();
			cairo_set_operator(this, CompositingOperator.Clear);
			cairo_new_path(this);
			AddRect(rect);
			cairo_fill(this);
			Restore();
		}

		/// <summary>
		/// Paints <paramref name="surface"/> with its top left corner at (x, y).
		/// </summary>
		public void PaintSurface(Surface surface, double x, double y)
		{
			SetSource(surface, x, y);
			cairo_paint(this);
		}

		/// <summary>
		/// Paints <paramref name="surface"/> unscaled into <paramref name="destRect"/>, with its top
		/// left corner at the rectangle's.
		/// </summary>
		public void PaintSurface(Surface surface, RectD destRect)
		{
			Save();
			SetSource(surface, destRect.X, destRect.Y);
			cairo_new_path(this);
			AddRect(destRect);
			cairo_fill(this);
			Restore();
		}

		/// <summary>
		/// Paints the part <paramref name="sourceRect"/> of <paramref name="surface"/> with its top
		/// left corner at <paramref name="destination"/>.
		/// </summary>
		public void PaintSurface(Surface surface, PointD destination, RectD sourceRect)
		{
			Save();
			SetSource(surface, destination.X - sourceRect.X, destination.Y - sourceRect.Y);
			cairo_new_path(this);
			AddRect(new RectD(destination.X, destination.Y, sourceRect.Width, sourceRect.Height));
			cairo_fill(this);
			Restore();
		}

		/// <summary>
		/// Paints the whole of <paramref name="surface"/> stretched into <paramref name="destRect"/>,
		/// with an opacity from 0 to 1.
		/// </summary>
		public void PaintSurfaceScaled(Surface surface, RectD destRect, double alpha)
		{
			RectD size;
			using (var surfaceContext = new DrawingContext(surface))
				size = surfaceContext.GetClipExtents();
			if (size.Width <= 0 || size.Height <= 0)
				return;

			Save();
			cairo_new_path(this);
			AddRect(destRect);
			cairo_clip(this);
			cairo_translate(this, destRect.X, destRect.Y);
			cairo_scale(this, destRect.Width / size.Width, destRect.Height / size.Height);
			SetSource(surface, -size.X, -size.Y);
			cairo_paint_with_alpha(this, alpha);
			Restore();
		}

		/// <summary>
		/// Paints the current source through the alpha of <paramref name="mask"/>, placed with its
		/// top left corner at (x, y).
		/// </summary>
		public void MaskPaint(Surface mask, double x, double y)
		{
			cairo_mask_surface(this, mask, x, y);
		}

		#endregion
	}
}
