/*
 * Draws a spinning progress indicator made of StepCount spokes around the centre of a rectangle.
 * Each spoke takes a colour from a palette sampled across the brush's gradient. The palette index
 * shifts with elapsed time, so the colours rotate once every 750 ms. An optional shadow layer is
 * drawn first, offset by ShadowOffset. Setters raise PropertyChanged and drop the affected cached
 * palette. Palettes are rebuilt lazily on the next step lookup when missing or when their brush
 * has changed.
 */
using Skybound;
using Skybound.Cairo;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Skybound.XApp.Cairo
{
  public class CairoSpinningProgress
  {
    int _StepCount;
    private double _LineWidth = 1;
    private double _LineLength = 1;
    Brush _Brush;
    Brush _ShadowBrush;
    Point32 _ShadowOffset;

    /// <summary>
    /// Each cached palette is stored with the brush it was sampled from, so a changed brush can be
    /// detected.
    /// </summary>
    ColorD[] ColorSteps;
    Brush ColorStepBrush;
    ColorD[] ShadowSteps;
    Brush ShadowStepBrush;

    public void Draw(DrawingContext context, RectD bounds, int spinElapsed)
    {
      Require.NotNull(context, "context");

      // Empty or negative bounds draw nothing.
      if (bounds.Width <= 0 || bounds.Height <= 0)
        return;

      if (Brush.IsTransparent && ShadowBrush.IsTransparent)
        return;

      // Save and Restore keep the line cap and width changes local to this call.
      context.Save();
      context.LineCap = LineCap.Round;
      context.LineWidth = LineWidth;
      Point32 shadowOffset = _ShadowOffset;
      // The shadow is drawn first so the main layer paints over it.
      if (!ShadowBrush.IsEmpty)
        DrawLayer(context, bounds.OffsetCopy(shadowOffset), spinElapsed, GetShadowStep);
      if (!Brush.IsEmpty)
        DrawLayer(context, bounds, spinElapsed, GetColorStep);
      context.Restore();
    }

    private void DrawLayer(DrawingContext context, RectD bounds, int spinElapsed, Func<int, ColorD> getStep)
    {
      Require.NotNull(getStep, "getStep");

      PointD centerPoint = PointD.Round05(new PointD(bounds.Width / 2.0, bounds.Height / 2.0));
      // The outer radius is the centre distance minus LineWidth, so the stroked spoke ends stay
      // inside the bounds.
      SizeD pointSize = new SizeD(centerPoint) - new SizeD(LineWidth, LineWidth);
      // The inner radius is scaled by 1 − LineLength. LineLength 1 makes spokes reach the centre,
      // and 0.5 keeps only the outer half. For example, an outer radius of 8 with LineLength 0.5
      // gives an inner radius of 4.
      SizeD pointInnerSize = new SizeD(pointSize.Width * (1 - LineLength), pointSize.Height * (1 - LineLength));
      for (var i = 0; i < StepCount; i++)
      {
        double hueAngle = ((double)i / StepCount) * Math.PI * 2;
        SizeD hueOuterPoint = new SizeD(
          centerPoint.X + Math.Cos(hueAngle) * pointSize.Width,
          centerPoint.Y + Math.Sin(hueAngle) * pointSize.Height);
        SizeD hueInnerPoint = new SizeD(
          centerPoint.X + Math.Cos(hueAngle) * pointInnerSize.Width,
          centerPoint.Y + Math.Sin(hueAngle) * pointInnerSize.Height);
        // rotatePart falls from 1 toward 0 across each 750 ms cycle.
        var rotatePart = 1.0 - ((spinElapsed % 750) / 750.0);
        // With StepCount 12, spinElapsed 375 gives (0.5 + 0.25) × 12 = 9, so spoke i uses colour i
        // + 9. The index can exceed the palette length; the step getters wrap it with modulo.
        int stepIndex = i + (int)((rotatePart + 0.25) * StepCount);
        context.SetSource(getStep(stepIndex));

        context.MoveTo(bounds.Location + hueInnerPoint);
        context.AddLineTo(bounds.Location + hueOuterPoint);
        context.Stroke();
      }
    }


    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
    {
      var handler = PropertyChanged;
      if (handler != null)
         handler(this, e);
    }

    public int StepCount
    {
      get { return _StepCount; }
      set
      {
        if (_StepCount == value)
          return;
        _StepCount = value;
        // Palette length depends on StepCount, so both caches are cleared.
        ColorSteps = null;
        ShadowSteps = null;
        OnPropertyChanged(new PropertyChangedEventArgs("StepCount"));
      }
    }

    public double LineWidth
    {
      get { return _LineWidth; }
      set
      {
        if (_LineWidth == value)
          return;
        _LineWidth = value;
        OnPropertyChanged(new PropertyChangedEventArgs("LineWidth"));
      }
    }

    public double LineLength
    {
      get { return _LineLength; }
      set
      {
        if (_LineLength == value)
          return;
        _LineLength = value;
        OnPropertyChanged(new PropertyChangedEventArgs("LineLength"));
      }
    }

    public Brush Brush
    {
      get { return _Brush; }
      set
      {
        if (_Brush == value)
          return;
        _Brush = value;
        ColorSteps = null;
        OnPropertyChanged(new PropertyChangedEventArgs("Brush"));
      }
    }

    public Brush ShadowBrush
    {
      get { return _ShadowBrush; }
      set
      {
        if (_ShadowBrush == value)
          return;
        _ShadowBrush = value;
        ShadowSteps = null;
        OnPropertyChanged(new PropertyChangedEventArgs("ShadowBrush"));
      }
    }

    public Point32 ShadowOffset
    {
      get { return _ShadowOffset; }
      set
      {
        if (_ShadowOffset == value)
          return;
        _ShadowOffset = value;
        OnPropertyChanged(new PropertyChangedEventArgs("ShadowOffset"));
      }
    }

    public ColorD GetColorStep(int index)
    {
      UpdateInterpolationSteps();

      // A zero-length palette yields ColorD.Empty; otherwise the index wraps modulo the palette
      // length.
      return (ColorSteps.Length == 0) ? ColorD.Empty : ColorSteps[index % ColorSteps.Length];
    }

    public ColorD GetShadowStep(int index)
    {
      UpdateInterpolationSteps();

      return (ShadowSteps.Length == 0) ? ColorD.Empty : ShadowSteps[index % ShadowSteps.Length];
    }

    private void UpdateInterpolationSteps()
    {
      var brush = Brush;
      // The palette is rebuilt when missing or when the current brush no longer equals the one it
      // was built from.
      if (ColorSteps == null || !ColorStepBrush.Equals(brush))
      {
        ColorSteps = CreateSteps(brush);
        ColorStepBrush = brush;
      }

      var shadowBrush = ShadowBrush;
      if (ShadowSteps == null || !ShadowStepBrush.Equals(shadowBrush))
      {
        ShadowSteps = CreateSteps(shadowBrush);
        ShadowStepBrush = shadowBrush;
      }
    }

    private ColorD[] CreateSteps(Brush brush)
    {
      // Zero steps gives an empty array, and one step uses the brush's first colour. For more
      // steps, the brush is painted at angle 0 across a StepCount×1 surface and each pixel is read
      // back as one step.
      ColorD[] result = new ColorD[StepCount];

      if (result.Length == 1)
          result[0] = brush.FirstColor;
      else if (result.Length > 1)
      {
        using (var tempSurface = new ImageSurface(PixelFormat.Argb32, StepCount, 1))
        {
          using (var context = new DrawingContext(tempSurface))
          {
            context.FillRect(brush.SetAngle(0), new RectD(0, 0, tempSurface.Width, 1));
          }

          IntPtr data = tempSurface.GetDataPointer();
          for (int x = 0; x < result.Length; x++)
          {
            // Each pixel is 4 bytes, read as one integer and converted with ColorD.FromPBgra32.
            int color = Marshal.ReadInt32(data, x * 4);
            result[x] = ColorD.FromPBgra32(color);
          }
        }
      }
      return result;
    }

  }
}
