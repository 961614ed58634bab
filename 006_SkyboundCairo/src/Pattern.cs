using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Skybound.Interop;
using Skybound.Cairo;

namespace Skybound.Cairo
{
  /// <summary>
  /// A base class for pattern implementations.
  /// </summary>
  public class Pattern : CairoObject, IDrawingSource
  {
    // pattern functions
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_pattern_destroy(IntPtr cairo_pattern_t);
    /// <summary>
    /// Increments the native reference count. It is used so that each wrapper obtained from an
    /// existing handle holds its own reference.
    /// </summary>
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_pattern_reference(IntPtr cairo_pattern_t);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern CairoStatus cairo_pattern_status(HandleRef cairo_pattern_t);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_pattern_set_extend(HandleRef cairo_pattern_t, PatternExtend extend);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern PatternExtend cairo_pattern_get_extend(HandleRef cairo_pattern_t);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_pattern_set_filter(HandleRef cairo_pattern_t, PatternFilter filter);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern PatternFilter cairo_pattern_get_filter(HandleRef cairo_pattern_t);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_pattern_set_matrix(HandleRef cairo_pattern_t, Matrix cairo_matrix_t);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_pattern_get_matrix(HandleRef cairo_pattern_t, Matrix cairo_matrix_t);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern PatternType cairo_pattern_get_type(HandleRef cairo_pattern_t);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int cairo_pattern_get_reference_count(HandleRef cairo_pattern_t);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int cairo_pattern_set_user_data(HandleRef cairo_pattern_t, IntPtr key, IntPtr user_data, IntPtr destroy);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr cairo_pattern_get_user_data(HandleRef cairo_pattern_t, IntPtr key);

    /// <summary>
    /// Leaves the handle unassigned. FromHandle attaches an existing handle through GetInstance.
    /// </summary>
    internal Pattern()
    {
    }
    /// <summary>
    /// Gets a <see cref="Pattern"/> instance from the specified handle.
    /// </summary>
    /// <param name="cairo_pattern_t">A handle that references a native "cairo_pattern_t" structure.</param>
    /// <returns>A <see cref="Pattern"/> instance.</returns>
    public static Pattern FromHandle(IntPtr cairo_pattern_t)
    {
      // The type is read through a HandleRef with no wrapper, because no managed instance exists
      // yet. The native type selects which subclass to create.
      switch (cairo_pattern_get_type(new HandleRef(null, cairo_pattern_t)))
      {
        // Unrecognised pattern types get a plain Pattern, so members specific to a subclass are
        // unavailable for them.
        default:
          // GetInstance returns any existing wrapper for the handle, so the factory lambdas run
          // only for the first lookup.
          return HandleObject.GetInstance(cairo_pattern_t, () => new Pattern()) as Pattern;
        case PatternType.Solid:
          return HandleObject.GetInstance(cairo_pattern_t, () => new SolidPattern()) as Pattern;
        case PatternType.Surface:
          return HandleObject.GetInstance(cairo_pattern_t, () => new SurfacePattern()) as Pattern;
        case PatternType.Linear:
          return HandleObject.GetInstance(cairo_pattern_t, () => new LinearGradientPattern()) as Pattern;
        case PatternType.Radial:
          return HandleObject.GetInstance(cairo_pattern_t, () => new RadialGradientPattern()) as Pattern;
      }
    }
    /// <summary>
    /// Patterns are reference counted and support user data, so all four native methods are
    /// supplied.
    /// </summary>
    internal override HandleObject.HandleObjectMethods ObjectMethods
    {
      get { return _ObjectMethods; }
    }

    static HandleObject.HandleObjectMethods _ObjectMethods = new HandleObject.HandleObjectMethods
    {
      Destroy     = cairo_pattern_destroy,
      Reference   = cairo_pattern_reference,
      SetUserData = cairo_pattern_set_user_data,
      GetUserData = cairo_pattern_get_user_data,
    };

    /// <summary>
    /// Gets the status of the instance.
    /// </summary>
    public override CairoStatus Status
    {
      // Reports the native error state. A pattern created from invalid arguments reports it here
      // rather than throwing.
      get { return cairo_pattern_status(this); }
    }

    /// <summary>
    /// Gets the type of the instance.
    /// </summary>
    public PatternType PatternType
    {
      get { return cairo_pattern_get_type(this); }
    }
    /// <summary>
    /// Specifies how patterns will be drawn outside their area of definition.
    /// </summary>
    public PatternExtend Extend
    {
      get { return cairo_pattern_get_extend(this); }
      set { cairo_pattern_set_extend(this, value); }
    }
    /// <summary>
    /// Specifies how surface pattern samples are filtered.
    /// </summary>
    public PatternFilter Filter
    {
      get { return cairo_pattern_get_filter(this); }
      set { cairo_pattern_set_filter(this, value); }
    }
    /// <summary>
    /// Gets or sets the transformation between user space and pattern space.
    /// </summary>
    public Matrix Matrix
    {
      get
      {
        Matrix matrix = new Matrix();
        // The native call writes into the matrix passed in. A fresh instance is created for each
        // read, so the returned matrix is not linked to the pattern.
        cairo_pattern_get_matrix(this, matrix);
        return matrix;
      }
      set
      {
        // The matrix maps user space to pattern space, so its inverse is what places the pattern
        // on the drawing.
        cairo_pattern_set_matrix(this, value);
      }
    }
  }

  /// <summary>
  /// Represents a color pattern.
  /// </summary>
  public class SolidPattern : Pattern
  {
    // solid pattern

    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr cairo_pattern_create_rgba(double red, double green, double blue, double alpha);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern CairoStatus cairo_pattern_get_rgba(HandleRef cairo_pattern_t, out double red, out double green, out double blue, out double alpha);

    /// <summary>
    /// Used only by Pattern.FromHandle, which attaches an existing handle afterwards.
    /// </summary>
    internal SolidPattern()
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="SolidPattern"/> class.
    /// </summary>
    /// <param name="color">The solid color.</param>
    public SolidPattern(ColorD color)
    {
      // Each channel is divided by 256 to give the native 0 to 1 range. For example, 128 becomes
      // 0.5.
      AssignHandle(cairo_pattern_create_rgba(color.Red / 256.0, color.Green / 256.0, color.Blue / 256.0, color.Alpha / 256.0), true);
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="SolidPattern"/> class.
    /// </summary>
    /// <param name="red">The red component.</param>
    /// <param name="green">The green component.</param>
    /// <param name="blue">The blue component.</param>
    public SolidPattern(double red, double green, double blue)
    {
      // Alpha is fixed at 1.0, so the colour is fully opaque.
      AssignHandle(cairo_pattern_create_rgba(red, green, blue, 1.0), true);
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="SolidPattern"/> class.
    /// </summary>
    /// <param name="red">The red component.</param>
    /// <param name="green">The green component.</param>
    /// <param name="blue">The blue component.</param>
    /// <param name="alpha">The alpha component.</param>
    public SolidPattern(double red, double green, double blue, double alpha)
    {
      AssignHandle(cairo_pattern_create_rgba(red, green, blue, alpha), true);
    }

    /// <summary>
    /// Gets the solid color.
    /// </summary>
    public ColorD Color
    {
      get
      {
        double red, green, blue, alpha;
        cairo_pattern_get_rgba(this, out red, out green, out blue, out alpha);
        // Reverses the constructor's division by 256. For example, a native 0.5 becomes 128, so a
        // native 1.0 becomes 256.
        return ColorD.Rgb(red * 256.0, green * 256.0, blue * 256.0, alpha * 256.0);
      }
    }
  }

  /// <summary>
  /// Represents a pattern based on a surface.
  /// </summary>
  public sealed class SurfacePattern : Pattern
  {
    // surface pattern

    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr cairo_pattern_create_for_surface(HandleRef cairo_surface_t);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern CairoStatus cairo_pattern_get_surface(HandleRef cairo_pattern_t, out IntPtr cairo_surface_t);

    internal SurfacePattern()
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="SurfacePattern"/> class.
    /// </summary>
    /// <param name="surface">The source surface.</param>
    public SurfacePattern(Surface surface)
    {
      // The native pattern keeps its own reference to the surface, so the pattern stays valid even
      // if the managed surface wrapper is collected.
      AssignHandle(cairo_pattern_create_for_surface(surface), true);
    }

    /// <summary>
    /// Gets the source surface.
    /// </summary>
    public Surface Surface
    {
      get
      {
        IntPtr s;
        // The returned status is ignored. Surface.FromHandle maps the handle to a wrapper and
        // reuses an existing one for that surface.
        cairo_pattern_get_surface(this, out s);
        return Surface.FromHandle(s);
      }
    }
  }

  /// <summary>
  /// Base class for gradient patterns.
  /// </summary>
  public abstract class GradientPattern : Pattern
  {
    // gradient

    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void cairo_pattern_add_color_stop_rgba(HandleRef cairo_pattern_t, double offset, double red, double green, double blue, double alpha);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern CairoStatus cairo_pattern_get_color_stop_count(HandleRef cairo_pattern_t, out int count);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern CairoStatus cairo_pattern_get_color_stop_rgba(HandleRef cairo_pattern_t, int index, out double offset, out double red, out double green, out double blue, out double alpha);

    internal GradientPattern()
    {
    }

    /// <summary>
    /// Retrieves the color stops in the current instance.
    /// </summary>
    /// <returns>An array of <see cref="ColorStop"/> values.</returns>
    public ColorStop[] GetColorStops()
    {
      int count;
      // The returned status is ignored. If the call fails, count is left as the native code set
      // it.
      cairo_pattern_get_color_stop_count(this, out count);

      ColorStop[] colorStops = new ColorStop[count];
      for (int i = 0; i < count; i++)
      {
        double offset, red, green, blue, alpha;
        // Each stop is read by index in the native order, which is sorted by offset.
        cairo_pattern_get_color_stop_rgba(this, i, out offset, out red, out green, out blue, out alpha);

        // Components are scaled by 256, matching the division used when stops are added. For
        // example, 0.25 becomes 64.
        colorStops[i] = new ColorStop { Offset = offset, Color = ColorD.Rgb(red * 256.0, green * 256.0, blue * 256.0, alpha * 256.0) };
      }
      return colorStops;
    }
    /// <summary>
    /// Sets the color stops of the current instance.
    /// </summary>
    /// <param name="colorStops">A collection of <see cref="ColorStop"/> values.</param>
    internal void SetColorStops(IEnumerable<ColorStop> colorStops)
    {
      // A null collection adds no stops and leaves the gradient without colours.
      if (colorStops == null)
        return;

      // Stops are appended in enumeration order. Calling this again adds to the existing stops
      // rather than replacing them.
      foreach (var colorStop in colorStops)
        cairo_pattern_add_color_stop_rgba(this, colorStop.Offset, colorStop.Color.Red / 256.0, colorStop.Color.Green / 256.0, colorStop.Color.Blue / 256.0, colorStop.Color.Alpha / 256.0);
    }
    /// <summary>
    /// Sets the color of the current instance.
    /// </summary>
    /// <param name="start">The start <see cref="ColorD"/>.</param>
    /// <param name="end">The end <see cref="ColorD"/>.</param>
    internal void SetColorStops(ColorD start, ColorD end)
    {
      // Offset 0 sits at the start point and offset 1 at the end point. Each component is divided
      // by 256, as for solid colours.
      cairo_pattern_add_color_stop_rgba(this, 0, start.Red / 256.0, start.Green / 256.0, start.Blue / 256.0, start.Alpha / 256.0);
      cairo_pattern_add_color_stop_rgba(this, 1, end.Red / 256.0, end.Green / 256.0, end.Blue / 256.0, end.Alpha / 256.0);
    }
  }

  /// <summary>
  /// Represents a linear gradient pattern.
  /// </summary>
  public sealed class LinearGradientPattern : GradientPattern
  {
    // linear gradient

    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr cairo_pattern_create_linear(double x0, double y0, double x1, double y1);
    [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern CairoStatus cairo_pattern_get_linear_points(HandleRef cairo_pattern_t, out double x0, out double y0, out double x1, out double y1);

    /// <summary>
    /// Used only by Pattern.FromHandle, which attaches an existing handle afterwards.
    /// </summary>
    internal LinearGradientPattern()
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="LinearGradientPattern"/> class.
    /// </summary>
    /// <param name="startX">The X-coordinate of the start point.</param>
    /// <param name="startY">The Y-coordinate of the start point.</param>
    /// <param name="endX">The X-coordinate of the end point.</param>
    /// <param name="endY">The Y-coordinate of the end point.</param>
    /// <param name="colorStops">A collection of <see cref="ColorStop"/> values.</param>
    public LinearGradientPattern(double startX, double startY, double endX, double endY, IEnumerable<ColorStop> colorStops)
    {
      // The handle must be assigned before colour stops are added, because SetColorStops passes
      // this instance to native code.
      AssignHandle(cairo_pattern_create_linear(startX, startY, endX, endY), true);
      SetColorStops(colorStops);
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="LinearGradientPattern"/> class.
    /// </summary>
    /// <param name="start">The start point.</param>
    /// <param name="end">The end point.</param>
    /// <param name="colorStops">A collection of <see cref="ColorStop"/> values.</param>
    public LinearGradientPattern(PointD start, PointD end, IEnumerable<ColorStop> colorStops)
    {
      // Same steps as the coordinate overload: the handle first, then the stops.
      AssignHandle(cairo_pattern_create_linear(start.X, start.Y, end.X, end.Y), true);
      SetColorStops(colorStops);
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="LinearGradientPattern"/> class.
    /// </summary>
    /// <param name="startX">The X-coordinate of the start point.</param>
    /// <param name="startY">The Y-coordinate of the start point.</param>
    /// <param name="endX">The X-coordinate of the end point.</param>
    /// <param name="endY">The Y-coordinate of the end point.</param>
    /// <param name="startColor">The color at the start point.</param>
    /// <param name="endColor">The color at the end point.</param>
    public LinearGradientPattern(double startX, double startY, double endX, double endY, ColorD startColor, ColorD endColor)
    {
      // Creates a two-stop gradient from startColor at offset 0 to endColor at offset 1.
      AssignHandle(cairo_pattern_create_linear(startX, startY, endX, endY), true);
      SetColorStops(startColor, endColor);
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="LinearGradientPattern"/> class.
    /// </summary>
    /// <param name="start">The start point.</param>
    /// <param name="end">The end point.</param>
    /// <param name="startColor">The color at the start point.</param>
    /// <param name="endColor">The color at the end point.</param>
    public LinearGradientPattern(PointD start, PointD end, ColorD startColor, ColorD endColor)
    {
      AssignHandle(cairo_pattern_create_linear(start.X, start.Y, end.X, end.Y), true);
      SetColorStops(startColor, endColor);
    }

    /// <summary>
    /// Gets the start point.
    /// </summary>
    public PointD StartPoint
    {
      get
      {
        double x, y, cx, cy;
        // The native call returns both points. Only the first pair is used here.
        cairo_pattern_get_linear_points(this, out x, out y, out cx, out cy);

        return new PointD(x, y);
      }
    }
    /// <summary>
    /// Gets the end point.
    /// </summary>
    public PointD EndPoint
    {
      get
      {
        double x, y, cx, cy;
        // Here cx and cy hold the end point, not control points.
        cairo_pattern_get_linear_points(this, out x, out y, out cx, out cy);

        return new PointD(cx, cy);
      }
    }
  }
}
