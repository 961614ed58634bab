/*
 * Draws a disclosure triangle pointing in its open or closed direction. The generic renderer fixes
 * the view to a scaled 16 by 16 size, repaints on mouse enter so the hot alpha updates, and fills
 * a triangle path centered in the bounds. The static class builds that path from a direction or an
 * angle, rotating a base shape and snapping points to whole pixels at pixel scale 1.
 */
using System;
using Skybound.Cairo;

namespace Skybound.XApp.Cairo
{
    public class CairoDisclosureTriangleRenderer<TDisclosureTriangleRenderer> : XVisualRenderer<TDisclosureTriangleRenderer>
        where TDisclosureTriangleRenderer : XDisclosureTriangle
    {
        protected override void OnAttach()
        {
            base.OnAttach();

            Source.Size = new Size32(16, 16).ScaleCopy();

            Source.MouseEnter += MouseEnter;
            Source.DrawContent += DrawContent;
        }

        private void MouseEnter(object sender, EventArgs e)
        {
            RequestRepaintOnMouseEnter();
        }

        private void DrawContent(object sender, XDrawEventArgs e)
        {
            var flags = ThemeFlags;

            var triangleSize = 9.ScaleX() / 2 * 2 + 1;
            // Two thirds of triangleSize, used as the tip-to-base length while triangleSize spans
            // the base.
            var actualSize = triangleSize * 2 / 3;

            var gray = XThemeSelector.Of(64, 192).SelectValueForTheme(CairoTheme.Dark);
            // Hot state picks between alpha 128 and 256, so hovering changes the opacity.
            var alpha = XThemeSelector.Of(128, 256).SelectValueForFlagsHot(flags);

            var brush = Brush.FromGray(gray, alpha);
            
            var context = e.Context();
            var bounds = e.Bounds;
            var centerPoint = bounds.CenterPoint;
            // AddTriangle only adds a closed sub-path; the Fill on the next line paints it.
            CairoDisclosureTriangleRenderer.AddTriangle(context, centerPoint, actualSize, triangleSize, Source.IsOpen ? Source.OpenDirection : Source.ClosedDirection);
            e.Context().Fill(brush);
        }
    }

    public static class CairoDisclosureTriangleRenderer
    {
        /// <summary>
        /// Maps Up to π/2, Down to -π/2, Left to π, and Right or any other value to 0, then
        /// delegates to the angle overload.
        /// </summary>
        public static void AddTriangle(DrawingContext context, PointD centerPoint, double width, double height, Direction direction)
        {
            Require.NotNull(context, "context");

            double angleInRadians;
            switch (direction)
            {
                case Direction.Up: angleInRadians = Math.PI / 2; break;
                case Direction.Down: angleInRadians = -Math.PI / 2; break;
                case Direction.Left: angleInRadians = Math.PI; break;
                case Direction.Right: angleInRadians = 0; break;
                default: angleInRadians = 0; break;
            }

            AddTriangle(context, centerPoint, width, height, angleInRadians);
        }

        public static void AddTriangle(DrawingContext context, PointD centerPoint, double width, double height, double angleInRadians)
        {
            Require.NotNull(context, "context");
            // Rotating by the negated angle turns counter-clockwise angles into on-screen
            // directions in y-down space: at π/2 the tip point (width/2, 0) maps to (0, -width/2),
            // above the center.
            var matrix = new Matrix().Rotate(-angleInRadians);

            // pt1 is the tip, width/2 ahead of the center; pt2 and pt3 are the base corners,
            // width/2 behind it and height/2 to either side.
            var pt1 = matrix.TransformPoint(new PointD(width / 2, 0)) + centerPoint;
            var pt2 = matrix.TransformPoint(new PointD(-width / 2, height / 2)) + centerPoint;
            var pt3 = matrix.TransformPoint(new PointD(-width / 2, -height / 2)) + centerPoint;

            // At pixel scale 1, vertical triangles have Y rounded and angle-0 triangles have X
            // rounded so the edges land on whole pixels; other angles and scales are left
            // unrounded.
            if (context.Target.GetPixelScale() == 1)
            {
                if (Math.Abs(angleInRadians) == Math.PI / 2)
                {
                    pt1 = new PointD(pt1.X, Math.Round(pt1.Y));
                    pt2 = new PointD(pt2.X, Math.Round(pt2.Y));
                    pt3 = new PointD(pt3.X, Math.Round(pt3.Y));
                }
                else if (Math.Abs(angleInRadians) == 0)
                {
                    pt1 = new PointD(Math.Round(pt1.X), pt1.Y);
                    pt2 = new PointD(Math.Round(pt2.X), pt2.Y);
                    pt3 = new PointD(Math.Round(pt3.X), pt3.Y);
                }
            }

            context.NewSubPath();
            context.MoveTo(pt1);
            context.AddLineTo(pt2);
            context.AddLineTo(pt3);
            context.ClosePath();
        }
    }
}
