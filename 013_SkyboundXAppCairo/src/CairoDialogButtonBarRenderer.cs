/*
 * Styles a dialog button bar by patching every view in AllViews with margin and minimum-size
 * advice that only affects buttons with a dialog result. The patch lambda returns its own undo
 * action, and ApplyPatch's result becomes the detach action. The bar also gets fixed padding and,
 * when UseAlertBackground is set, a two-tone background.
 */
using System;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp.Cairo
{
    public class CairoDialogButtonBarRenderer<TDialogButtonBar> : XViewRenderer<TDialogButtonBar>
        where TDialogButtonBar : XDialogButtonBar
    {
        protected override Action OnAttachAction()
        {
            return Source.AllViews.GetSelector().ApplyPatch<XView>(view =>
            {
                view.LayoutMarginAdvice += Button_LayoutMarginAdvice;
                view.SizeRequestMinimumAdvice += Button_SizeRequestMinimumAdvice;
                return () =>
                {
                    view.LayoutMarginAdvice -= Button_LayoutMarginAdvice;
                    view.SizeRequestMinimumAdvice -= Button_SizeRequestMinimumAdvice;
                };
            });
        }

        private Size32 Button_SizeRequestMinimumAdvice(XView view, Func<XView, Size32> proceed)
        {
            if ((view as XButton) != null && (view as XButton).DialogResult != XDialogResult.None)
            {
                // Dialog-result buttons are at least 80 by 24 after scaling, larger if their own
                // minimum is bigger.
                return Size32.Max(proceed(view), new Size32(80, 24).ScaleCopy());
            }
            else
            {
                return proceed(view);
            }
        }

        private Padding32 Button_LayoutMarginAdvice(XView view, Func<XView, Padding32> proceed)
        {
            if ((view as XButton) != null && (view as XButton).DialogResult != XDialogResult.None)
            {
                // Unsafe dialog-result buttons add a 48-unit margin on the third side to set them
                // apart from the other buttons.
                return ((view as XButton).DialogResultUnsafe ? new Padding32(12, 0, 48, 0) : new Padding32(12, 0, 0, 0)).ScaleCopy();
            }
            return proceed(view);
        }

        [EventHandler]
        private Padding32 LayoutPaddingAdvice(XView arg1, Func<XView, Padding32> proceed)
        {
            return new Padding32(0, 12, 12, 12).ScaleCopy();
        }

        [EventHandler]
        private void DrawBackground(object sender, XDrawEventArgs e)
        {
            if (Source.UseAlertBackground)
            {
                var context = e.Context();

                var grayLevel1 = XThemeSelector.Of(200, 24).SelectValueForTheme(CairoTheme.Dark);
                // A one-unit strip along the top edge uses the first gray level.
                context.FillRect(Brush.FromGray(grayLevel1), e.Bounds.SetHeightCopy(1));

                var grayLevel2 = XThemeSelector.Of(228, 64).SelectValueForTheme(CairoTheme.Dark);
                // The rest of the bounds below that strip is filled with the second gray level.
                context.FillRect(Brush.FromGray(grayLevel2), e.Bounds.AddLTRBCopy(0, 1, 0, 0));
            }
        }
    }
}
