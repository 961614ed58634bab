/*
 * Restyles an alert view by hooking layout-advice and draw events on its body panel, icon,
 * message, content, checkbox, progress view and each field-grid cell. OnAttachAction subscribes
 * every handler and returns a detach action that removes them all, then undoes the per-cell patch,
 * then runs the base detach action. Each advice handler returns a fixed padding, margin or size
 * passed through ScaleCopy, or defers to proceed. The background and children-complete draw
 * handlers share the IsModal test, so a rounded-rect clip saved before drawing is restored after
 * the children draw.
 */
using System;
using System.Linq;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp.Cairo
{
    public class CairoAlertViewRenderer<TAlertView> : XViewRenderer<TAlertView>
        where TAlertView : XAlertView
    {
        protected override Action OnAttachAction()
        {
            Source.BodyPanel.LayoutPaddingAdvice += BodyPanel_LayoutPaddingAdvice;
            Source.IconView.GetCompressedSizeAdvice += IconView_GetCompressedSizeAdvice;
            Source.IconView.LayoutMarginAdvice += IconView_LayoutMarginAdvice;
            Source.IconView.DrawBackground += IconView_DrawBackground;
            Source.MessageView.LayoutMarginAdvice += MessageView_LayoutMarginAdvice;
            Source.ContentView.LayoutMarginAdvice += ContentView_LayoutMarginAdvice;
            Source.CheckBox.LayoutMarginAdvice += CheckBox_LayoutMarginAdvice;
            Source.ProgressView.GetCompressedSizeAdvice += ProgressView_GetCompressedSizeAdvice;
            Source.ProgressView.LayoutMarginAdvice += ProgressView_LayoutMarginAdvice;

            // The first lambda runs for each cell view the selector matches, and the second undoes
            // it; the returned action is kept so the detach action can remove the field handlers
            // from every cell it patched.
            var unapply = Source.FieldGrid.CellViews.GetSelector().ApplyPatch<XView>(view =>
            {
                view.GetCompressedSizeAdvice += Field_GetCompressedSizeAdvice;
                view.LayoutMarginAdvice += Field_LayoutMarginAdvice;
            }, view =>
            {
                view.GetCompressedSizeAdvice -= Field_GetCompressedSizeAdvice;
                view.LayoutMarginAdvice -= Field_LayoutMarginAdvice;
            });

            var baseAction = base.OnAttachAction();

            // Removes the handlers added above, then runs the cell unapply, then the base detach
            // action.
            return () =>
            {
                Source.BodyPanel.LayoutPaddingAdvice -= BodyPanel_LayoutPaddingAdvice;
                Source.IconView.GetCompressedSizeAdvice -= IconView_GetCompressedSizeAdvice;
                Source.IconView.LayoutMarginAdvice -= IconView_LayoutMarginAdvice;
                Source.IconView.DrawBackground -= IconView_DrawBackground;
                Source.MessageView.LayoutMarginAdvice -= MessageView_LayoutMarginAdvice;
                Source.ContentView.LayoutMarginAdvice -= ContentView_LayoutMarginAdvice;
                Source.CheckBox.LayoutMarginAdvice -= CheckBox_LayoutMarginAdvice;
                Source.ProgressView.GetCompressedSizeAdvice -= ProgressView_GetCompressedSizeAdvice;
                Source.ProgressView.LayoutMarginAdvice -= ProgressView_LayoutMarginAdvice;

                unapply();
                baseAction();
            };
        }

        [EventHandler]
        private void DrawBackground(object sender, XDrawEventArgs e)
        {
            if (Source.IsModal)
            {
                // Modal alerts clip everything drawn after this to a rounded rectangle of radius
                // 8; the Restore in DrawChildrenComplete, under the same IsModal test, balances
                // this ClipSave.
                e.Context().AddRoundRect(e.Bounds, 8);
                e.Context().ClipSave();
            }

            // Picks 256 or 40 as the gray level according to CairoTheme.Dark.
            var grayLevel = XThemeSelector.Of(256, 40).SelectValueForTheme(CairoTheme.Dark);

            e.Context().FillRect(Brush.FromGray(grayLevel), e.Bounds);
            // Marks the event handled once the full bounds are filled.
            e.Handled = true;
        }

        [EventHandler]
        private void DrawChildrenComplete(object sender, XDrawEventArgs e)
        {
            if (Source.IsModal)
            {
                e.Context().Restore();
            }
        }

        private Padding32 BodyPanel_LayoutPaddingAdvice(XView view, Func<XView, Padding32> proceed)
        {
            return ((Padding32)24).ScaleCopy();
        }

        private Size32 IconView_GetCompressedSizeAdvice(XView view, Responsive.Layout.ILayoutSizeInput sizeInput, Func<XView, Responsive.Layout.ILayoutSizeInput, Size32> proceed)
        {
            // Uses the custom IconImage size when one is set, and otherwise the size of
            // WarningLarge, whatever Icon is chosen.
            return NullSafe.IfNotNull(Source.IconImage, image => image.Size, XAlertIcons.WarningLarge.Size);
        }

        private Padding32 IconView_LayoutMarginAdvice(XView view, Func<XView, Padding32> proceed)
        {
            return new Padding32(0, 0, 16, 0).ScaleCopy();
        }

        private void IconView_DrawBackground(object sender, XDrawEventArgs e)
        {
            // A custom IconImage takes precedence over the Icon enum.
            if (Source.IconImage != null)
            {
                Source.IconImage.Draw(e, e.Bounds, 256, XThemeFlags.None);
            }
            else
            {
                IXImage image;
                switch (Source.Icon)
                {
                    // On Mac a question uses ApplicationLarge, falling back to QuestionLarge when
                    // ApplicationLarge is null; other platforms use QuestionLarge directly.
                    case XAlertIcon.Question: image = Platform.OS != PlatformOS.Mac ? XAlertIcons.QuestionLarge : (XAlertIcons.ApplicationLarge ?? XAlertIcons.QuestionLarge); break;
                    case XAlertIcon.Warning: image = XAlertIcons.WarningLarge; break;
                    case XAlertIcon.Error: image = XAlertIcons.ErrorLarge; break;
                    case XAlertIcon.Application: image = XAlertIcons.ApplicationLarge; break;
                    case XAlertIcon.SecurityPrompt: image = XAlertIcons.SecurityPromptLarge; break;
                    case XAlertIcon.Download: image = XAlertIcons.DownloadLarge; break;
                    // Any other Icon value, such as none, draws nothing.
                    default: return;
                }

                // The null check skips drawing when the selected stock image is null.
                image?.Draw(e.Context(), e.Bounds, 256, XThemeFlags.None);
            }
        }

        private Padding32 MessageView_LayoutMarginAdvice(XView view, Func<XView, Padding32> proceed)
        {
            return new Padding32(0, 0, 0, 16).ScaleCopy();
        }

        private Padding32 ContentView_LayoutMarginAdvice(XView view, Func<XView, Padding32> proceed)
        {
            return new Padding32(0, 0, 0, 16).ScaleCopy();
        }

        private Size32 Field_GetCompressedSizeAdvice(XView view, Responsive.Layout.ILayoutSizeInput sizeInput, Func<XView, Responsive.Layout.ILayoutSizeInput, Size32> proceed)
        {
            if (view is XTextField)
            {
                // Text fields are widened to at least 150 scaled units, or 80 for password fields,
                // while the rest of the size comes from proceed; for example, a proceed size of
                // 120 wide becomes 150 for a plain text field.
                return Size32.Max((new Size32((view.GetProperty<XAlertFieldType>(typeof(XAlertFieldType), XAlertFieldType.Text) == XAlertFieldType.Password) ? 80 : 150, 0)).ScaleCopy(), proceed(view, sizeInput));
            }
            else
            {
                return proceed(view, sizeInput);
            }
        }

        private Padding32 Field_LayoutMarginAdvice(XView view, Func<XView, Padding32> proceed)
        {
            // The Count check is needed because All returns true on an empty list, so a cell with
            // no subviews would otherwise count as a checkbox group.
            if ((view is XTextField) || (view.Subviews.Count > 0 && view.Subviews.All(v => v is XButton && (v as XButton).Kind == XButtonKind.CheckBox)))
            {
                // Text fields and cells holding only checkbox buttons get the same fixed margin;
                // every other cell keeps its default.
                return new Padding32(8, 4, 0, 4).ScaleCopy();
            }
            else
            {
                return proceed(view);
            }
        }

        private Padding32 CheckBox_LayoutMarginAdvice(XView view, Func<XView, Padding32> proceed)
        {
            return new Padding32(0, 8, 0, 0).ScaleCopy();
        }

        private Size32 ProgressView_GetCompressedSizeAdvice(XView view, Responsive.Layout.ILayoutSizeInput sizeInput, Func<XView, Responsive.Layout.ILayoutSizeInput, Size32> proceed)
        {
            // Returns a fixed 20 by 20 size without ScaleCopy, unlike the other advice here.
            return new Size32(20, 20);
        }

        private Padding32 ProgressView_LayoutMarginAdvice(XView view, Func<XView, Padding32> proceed)
        {
            return new Padding32(8, 0, 0, 0).ScaleCopy();
        }
    }
}
