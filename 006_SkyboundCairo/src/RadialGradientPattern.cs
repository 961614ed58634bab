/*
 * Wraps a native cairo radial gradient, which blends colors between an inner circle (x0, y0, r0)
 * and an outer circle (x1, y1, r1). Each public constructor creates the native pattern, takes
 * ownership of its handle and then adds the color stops, so the stops always go onto a pattern
 * that already exists. The read-only properties ask cairo for both circles and return only the
 * part they name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Skybound.Cairo
{
    public sealed class RadialGradientPattern
        : GradientPattern
    {
        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_pattern_create_radial(double cx0, double cy0, double radius0, double cx1, double cy1, double radius1);

        [DllImport("libcairo-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CairoStatus cairo_pattern_get_radial_circles(HandleRef cairo_pattern_t, out double x0, out double y0, out double r0, out double x1, out double y1, out double r1);

        /// <summary>
        /// Leaves the handle unassigned; unlike the public constructors, it creates no native
        /// pattern and sets no color stops.
        /// </summary>
        internal RadialGradientPattern()
        {
        }
        public RadialGradientPattern(double innerX, double innerY, double innerRadius, double outerX, double outerY, double outerRadius, ColorStop[] colorStops)
        {
            // The wrapper owns the new handle, so its lifetime is tied to this object.
            AssignHandle(cairo_pattern_create_radial(innerX, innerY, innerRadius, outerX, outerY, outerRadius),
                ownsHandle: true);
            // The cast makes the call bind to the overload taking IEnumerable<ColorStop>.
            SetColorStops((IEnumerable<ColorStop>)colorStops);
        }
        public RadialGradientPattern(PointD innerCenter, double innerRadius, PointD outerCenter, double outerRadius, ColorStop[] colorStops)
        {
            AssignHandle(cairo_pattern_create_radial(innerCenter.X, innerCenter.Y, innerRadius, outerCenter.X, outerCenter.Y, outerRadius),
                ownsHandle: true);
            SetColorStops((IEnumerable<ColorStop>)colorStops);
        }
        public RadialGradientPattern(double innerX, double innerY, double innerRadius, double outerX, double outerY, double outerRadius, ColorD innerColor, ColorD outerColor)
        {
            AssignHandle(cairo_pattern_create_radial(innerX, innerY, innerRadius, outerX, outerY, outerRadius),
                ownsHandle: true);
            // Two colors instead of an array of stops.
            SetColorStops(innerColor, outerColor);
        }
        public RadialGradientPattern(PointD innerCenter, double innerRadius, PointD outerCenter, double outerRadius, ColorD innerColor, ColorD outerColor)
        {
            AssignHandle(cairo_pattern_create_radial(innerCenter.X, innerCenter.Y, innerRadius, outerCenter.X, outerCenter.Y, outerRadius),
                ownsHandle: true);
            SetColorStops(innerColor, outerColor);
        }

        public PointD InnerCircleCenter
        {
            get
            {
                // The native call fills all six values, so every local is needed even though only
                // two are returned.
                double x0, y0, r0, x1, y1, r1;
                cairo_pattern_get_radial_circles(this, out x0, out y0, out r0, out x1, out y1, out r1);
                return new PointD(x0, y0);
            }
        }

        public PointD OuterCircleCenter
        {
            get
            {
                double x0, y0, r0, x1, y1, r1;
                cairo_pattern_get_radial_circles(this, out x0, out y0, out r0, out x1, out y1, out r1);
                return new PointD(x1, y1);
            }
        }

        public double InnerCircleRadius
        {
            get
            {
                double x0, y0, r0, x1, y1, r1;
                // Each property makes its own native call, so reading all four properties queries
                // cairo four times.
                cairo_pattern_get_radial_circles(this, out x0, out y0, out r0, out x1, out y1, out r1);
                return r0;
            }
        }

        public double OuterCircleRadius
        {
            get
            {
                double x0, y0, r0, x1, y1, r1;
                cairo_pattern_get_radial_circles(this, out x0, out y0, out r0, out x1, out y1, out r1);
                return r1;
            }
        }
    }
}
