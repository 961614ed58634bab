/*
 * Renders a radio button bar. It draws the bar background with a one-pixel bottom border and a
 * one-pixel top line, and adds bottom padding when children exist. It also hooks the size advice
 * of both the button strip and the accessory strip. That hook works out how much width is left
 * over and uses it to decide, button by button, whether each shows its full or compressed text.
 * Attach subscribes the handler to both strips and detach removes it in reverse order, before
 * base.OnDetach runs, while Source is still available.
 */
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using System;
using System.Linq;

namespace Skybound.XApp.Cairo
{
  public class CairoRadioButtonBarRenderer<TRadioButtonBar> : XViewRenderer<TRadioButtonBar>
    where TRadioButtonBar : XRadioButtonBar
  {
    protected override void OnAttach()
    {
      base.OnAttach();
      // One handler serves both strips. It tells them apart by comparing the view with
      // Source.ButtonStrip.
      Source.ButtonStrip.GetRequestedSizeAdvice += Subview_GetRequestedSizeAdvice;
      Source.AccessoryStrip.GetRequestedSizeAdvice += Subview_GetRequestedSizeAdvice;
    }

    protected override void OnDetach()
    {
      Source.AccessoryStrip.GetRequestedSizeAdvice -= Subview_GetRequestedSizeAdvice;
      Source.ButtonStrip.GetRequestedSizeAdvice -= Subview_GetRequestedSizeAdvice;
      base.OnDetach();
    }

    [EventHandler]
    protected virtual void DrawBackground(object sender, XDrawEventArgs e)
    {
      var backBrush1 = CairoTheme.Dark
        ? Brush.MakeGradient(Brush.FromGray(68), Brush.FromGray(60))
        : Brush.MakeGradient(Brush.FromGray(200), Brush.FromGray(190));
      var borderBrush = CairoTheme.Dark
        ? Brush.FromGray(40)
        : Brush.FromGray(166);

      // The gradient covers all rows but the last, which the border line fills next.
      e.Context().FillRect(backBrush1, e.Bounds.SetHeightCopy(e.Bounds.Height - 1));
      e.Context().FillRect(borderBrush, new RectD(e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Width, 1));
      e.Context().FillRect(Brush.FromGray(256, CairoTheme.Dark ? 20 : 48), e.Bounds.X, e.Bounds.Y, e.Bounds.Width, 1);
    }

    [EventHandler]
    protected virtual Padding32 LayoutPaddingAdvice(XView view, Func<XView, Padding32> proceed)
    {
      // Max keeps any larger padding from proceed. It adds at least one bottom pixel only when
      // there are child views, leaving room for the border line.
      return Padding32.Max(proceed(view), new Padding32(0, 0, 0, Source.HasChildViews ? 1 : 0));
    }

    /// <summary>
    /// If composite width exceeds maximum, enable adaptive ButtonStrip member compression; 
    /// when some members are compressed, underutilization of maximum is normal.
    /// </summary>
    private Size32 Subview_GetRequestedSizeAdvice(XView view, ILayoutBoundsInput boundsInput, Func<XView, ILayoutBoundsInput, Size32> proceed)
    {
      // The base request from proceed is the starting width. It grows only by the text width
      // restored to buttons that keep their full text.
      var minRequest = proceed(view, boundsInput);

      var boundsRequest = boundsInput.GetBoundsRequest(boundsInput.LayoutCell.ParentCell);
      // limit width to input width:
      var widthAvail = boundsRequest.FirstChildState.GetValue<Rect32>(LayoutState.LayoutArea).Width;

      // The neighbouring strip's width is subtracted. For the button strip that is the previous
      // cell's bounds; for the accessory strip it is the next cell's requested size.
      var borderWidth =
        view == Source.ButtonStrip
        ? boundsInput.GetBoundsRequest(boundsInput.LayoutCell.PreviousCell).Bounds.Width
        : boundsInput.GetSizeRequest(boundsInput.LayoutCell.NextCell).Size.Width;
      widthAvail -= borderWidth;

      // Each child's requested width is subtracted as well, so widthAvail ends as the slack left
      // to spend on uncompressed text.
      foreach (var childCell in boundsInput.LayoutCell.ChildCells())
        widthAvail -= boundsInput.GetSizeRequest(childCell).Size.Width;

      // divide required sizes:
      foreach (var childCell in boundsInput.LayoutCell.ChildCells())
      {
        var xButton = childCell as XButton;
        if (xButton != null)
        {
          var renderer = xButton.GetRenderer() as ICairoButtonRenderer;
          if (renderer != null)
          {
            var compressDisplayText = false;
            // Slack is spent greedily in child order. For example, with slack 30, a first button
            // needing 20 extra keeps full text and leaves 10. A second needing 15 drives slack to
            // −5 and is compressed. Every later button is also compressed, because slack is no
            // longer positive.
            if (widthAvail > 0)
            {
              var totalTextWidth = renderer.MeasureSizeForText(xButton.Text).Width;
              var visibleTextWidth = renderer.MeasureSizeForText(renderer.CompressedText).Width;
              var removedTextWidth = totalTextWidth - visibleTextWidth;
              widthAvail -= removedTextWidth;
              if (widthAvail < 0)
                compressDisplayText = true;
              else
                minRequest.Width += removedTextWidth;
            }
            else
              compressDisplayText = true;
            // The displayed text is set as a side effect of size advice, so it follows each layout
            // pass.
            renderer.DisplayedText = compressDisplayText
              ? renderer.CompressedText
              : xButton.Text;
          }
        }
      }

      return minRequest;
    }

  }
}
