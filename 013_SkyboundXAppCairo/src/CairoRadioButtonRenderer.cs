/*
 * Renders a radio button for a button bar. It paints a checked or hot background and a right-edge
 * separator, and draws text in a flag-independent colour. It can add a notification-count badge at
 * the right of the content. Setting NotificationCount rebuilds the badge through an advice hook.
 * Setting the badge widens or narrows ContentPaddingExtra by the change in badge width, so content
 * leaves room for it, then invalidates layout and repaints. The compressed size from the base
 * class is enlarged by CompressedSizeExtra.
 */
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.TextRendering;
using System;

namespace Skybound.XApp.Cairo
{
  public class CairoRadioButtonRenderer<TRadioButton> : CairoButtonRenderer<TRadioButton>, ICairoRadioButtonRenderer
    where TRadioButton : XRadioButton
  {
    /// <summary>
    /// The default extra added to the compressed size is 16×10, scaled for the screen.
    /// </summary>
    private Size32   _CompressedSizeExtra = new Size32(16, 10).ScaleCopy();
    private int      _NotificationCount;
    private CairoNotificationCountImage _NotificationCountImage;

    protected override void OnAttach()
    {
      base.OnAttach();
      // A count set before attach already built a badge. Rebuilding here runs the setter again now
      // that Source exists, so layout and repaint are requested.
      UpdateNotificationCountImage();
    }

    public int NotificationCount
    {
      get { return _NotificationCount; }
      set
      {
        // An equal count returns early without rebuilding the badge.
        if (_NotificationCount == value)
          return;
        _NotificationCount = value;
        UpdateNotificationCountImage();
      }
    }

    private void UpdateNotificationCountImage()
    {
      // Only a count of exactly zero clears the badge. Any other value, including negative,
      // creates one.
      NotificationCountImage = (NotificationCount != 0)
        ? CreateNotificationCountImage(NotificationCount)
        : null;
    }

    public CairoNotificationCountImage CreateNotificationCountImage(int count)
    {
      // The lambda is the default implementation handed to Advice.Run together with the count and
      // any CreateNotificationCountImageAdvice handlers.
      return Advice.Run(
        CreateNotificationCountImageAdvice,
        count,
        count1 =>
        {
          var fontAttributes = XPlatform.Current.DialogSmallFont
            | new FontAttributes { Bold = true };
          // On Apple platforms the badge has no bottom padding; elsewhere top and bottom are both
          // 2 before scaling.
          var notificationCountPadding = ((Platform.OS == PlatformOS.Apple)
            ? new Padding32(6, 2, 6, 0)
            : new Padding32(6, 2, 6, 2)).ScaleCopy();
          return (count == 0) ? null :
                 new CairoNotificationCountImage(count,
                    notificationCountPadding,
                    fontAttributes,
                    Brush.White,
                    Brush.FromGray(156),
                    Brush.FromGray(256, 80)
                 );
        }
      );
    }

    public event Advice<int, CairoNotificationCountImage> CreateNotificationCountImageAdvice;

    public CairoNotificationCountImage NotificationCountImage
    { 
      get { return _NotificationCountImage; }
      set
      {
        if (_NotificationCountImage == value)
          return;
        // The right padding changes by the difference between the new and old badge widths, each
        // plus a scaled 4-pixel gap. For example, replacing a 20-wide badge with a 30-wide one
        // adds 10.
        var extraExtra = new Padding32(0, 0, 
          value.IfNotNull(i => i.Size.Width + XScreenScaleExtensions.ScaleX(4)) -
          _NotificationCountImage.IfNotNull(i => i.Size.Width + XScreenScaleExtensions.ScaleX(4)), 0);
        _NotificationCountImage = value;
        ContentPaddingExtra += extraExtra;
        // Before attach Source is null, so only the stored padding is updated.
        if (Source != null)
        {
          Source.InvalidatePosition();
          Source.RequestRepaint();
        }
      }
    }

    protected override Size32 GetCompressedSizeAdvice(XView view, ILayoutSizeInput sizeInput, Func<XView, ILayoutSizeInput, Size32> proceed)
    {
      return base.GetCompressedSizeAdvice(view, sizeInput, proceed) + CompressedSizeExtra;
    }

    public Size32 CompressedSizeExtra
    {
      get { return _CompressedSizeExtra; }
      set
      {
        if (_CompressedSizeExtra == value)
          return;
        _CompressedSizeExtra = value;
        // The compressed size feeds layout, so a change invalidates position.
        if (Source != null)
          Source.InvalidatePosition();
      }
    }

    protected override TextEffects GetTextEffects(XThemeFlags flags)
    {
      return Brush.FromGray(CairoTheme.Dark ? 220 : 64);
    }

    protected override void DrawBackground(object sender, XDrawEventArgs e)
    {
      var context = e.Context();
      var flags = ThemeFlags;
      var backBrush = Brush.Empty;
      // Checked takes precedence over hot. If neither applies, the brush stays empty and no fill
      // is drawn.
      if (flags.IsChecked())
      {
        backBrush = CairoTheme.Dark
          ? Brush.MakeGradient(Brush.FromGray(256, 34), Brush.FromGray(256, 52))
          : Brush.MakeGradient(Brush.FromGray(256, 128), Brush.FromGray(256, 140));
      }
      else if (flags.IsHot())
      {
        backBrush = CairoTheme.Dark
          ? Brush.MakeGradient(Brush.FromGray(0, 46), Brush.FromGray(0, 64))
          : Brush.MakeGradient(Brush.FromGray(0, 24), Brush.FromGray(0, 32));
      }

      if (!backBrush.IsEmpty)
        context.FillRect(backBrush, e.Bounds);

      // The one-pixel separator at the right edge is drawn in every state.
      context.FillRect(Brush.FromGray(CairoTheme.Dark ? 40 : 166),
        e.Bounds.Right - 1, e.Bounds.Y, 1, e.Bounds.Height);

      e.Handled = true;
    }

    private Brush DoAdjustHighlightBrush(Brush original)
    {
      // With no AdjustHighlightBrush set, the brush passes through unchanged.
      if (AdjustHighlightBrush != null)
        return AdjustHighlightBrush(original);
      return original;
    }

    protected override Padding32 FocusRingDrawingPadding
    {
      get { return 0; }
    }

    protected override void DrawContent(object sender, XDrawEventArgs e)
    {
      base.DrawContent(sender, e);

      // The badge is drawn after the base content, so it sits on top. It is right-aligned with a
      // scaled 8-pixel inset and vertically centred. For example, CenterY 15 and height 11 give y
      // = (int)(15 − 6) = 9.
      if (NotificationCountImage != null)
      {
        var notificationCountSize = NotificationCountImage.Size;
        var padding = XScreenScaleExtensions.ScaleX(8);
        var countRect = new RectD(
          e.Bounds.Right - padding - notificationCountSize.Width,
          (int)(e.Bounds.CenterY - (notificationCountSize.Height + 1) / 2),
          notificationCountSize.Width,
          notificationCountSize.Height);

        NotificationCountImage.Draw(
          e.Context(), countRect, 256, default(XThemeFlags));
      }
    }

    protected override Size32 GlyphSize
    {
      // An empty glyph size reserves no space for a radio glyph.
      get { return Size32.Empty; }
    }

    protected override void DrawImage(XDrawEventArgs e, RectD bounds, XThemeFlags flags)
    {
      // The Checked flag is removed, so the image always draws in its unchecked form. The checked
      // state shows through the background instead.
      base.DrawImage(e, bounds, flags & ~XThemeFlags.Checked);
    }
  }
}
