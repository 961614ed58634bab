/*
 * Draws a text view: it fills a selection background, sets default text colors from theme state,
 * draws the text layout and caret inside the padded bounds, and places an optional image. OnAttach
 * subscribes the advice and draw handlers and OnDetach removes the same four. The draw handlers
 * return at once if another handler already marked the event handled.
 */
using System;
using Skybound.TextRendering;

namespace Skybound.XApp.Cairo
{
    public class CairoTextViewRenderer<TTextView> : XViewRenderer<TTextView>
        where TTextView : XTextView
    {
        protected override void OnAttach()
        {
            base.OnAttach();

            Source.ImageTextMargin = (Padding32)4;

            Source.DefaultSelectionTextEffectsAdvice += DefaultSelectionTextEffectsAdvice;
            Source.DefaultTextEffectsAdvice += DefaultTextEffectsAdvice;

            Source.DrawBackground += DrawBackground;
            Source.DrawContent += DrawContent;
        }

        protected override void OnDetach()
        {
            base.OnDetach();

            Source.DefaultSelectionTextEffectsAdvice -= DefaultSelectionTextEffectsAdvice;
            Source.DefaultTextEffectsAdvice -= DefaultTextEffectsAdvice;

            Source.DrawBackground -= DrawBackground;
            Source.DrawContent -= DrawContent;
        }

        public virtual Brush BackBrush
        {
            get
            {
                // Unselected views have no background fill; selected views use the highlight brush
                // of the selection text effects for the current flags.
                if (!ThemeFlags.IsSelected())
                    return Brush.Empty;

                var flags = ThemeFlags;
                var textEffects = SelectionTextEffectsForFlags(flags, default(TextEffects), default(TextEffects), default(TextEffects));
                return textEffects.Highlight;
            }
        }

        protected virtual TextEffects DefaultSelectionTextEffectsAdvice(XTextView textView, Func<XTextView, TextEffects> proceed)
        {
            // The renderer's selection effects for the current flags are combined with whatever
            // proceed returns.
            return SelectionTextEffectsForFlags(ThemeFlags, default(TextEffects), default(TextEffects), default(TextEffects)) | proceed(textView);
        }

        protected virtual TextEffects DefaultTextEffectsAdvice(XTextView textView, Func<XTextView, TextEffects> proceed)
        {
            var flags = ThemeFlags;

            int grayLevel;
            // Disabled text is gray 128; selected text in a focused view in an active window is
            // 256; otherwise the theme picks 0 or 256.
            if (!flags.IsDisabled())
            {
                if (flags.IsSelected() && flags.IsFocused() && !flags.IsWindowInactive())
                {
                    grayLevel = 256;
                }
                else
                {
                    grayLevel = XThemeSelector.Of(0, 256).SelectValueForTheme(CairoTheme.Dark);
                }
            }
            else
            {
                grayLevel = 128;
            }

            return new TextEffects(Brush.FromGray(grayLevel)) | proceed(textView);
        }

        protected virtual void DrawBackground(object sender, XDrawEventArgs e)
        {
            if (e.Handled)
                return;

            var backBrush = BackBrush;
            if (backBrush.IsEmpty)
                return;

            e.Context().FillRect(backBrush, e.Bounds);
        }

        private bool IsFocusedAndActivated
        {
            get
            {
                var flags = ThemeFlags;
                return flags.IsFocused() && !flags.IsWindowInactive();
            }
        }

        protected virtual void DrawContent(object sender, XDrawEventArgs e)
        {
            if (e.Handled)
                return;

            var context = e.Context();
            var textPadding = Source.TextPadding;
            // The inner bounds are the event bounds shrunk by TextPadding; text, caret and image
            // all position against them.
            var innerBounds = e.Bounds.ToRect32().DeflateCopy(textPadding);
            var layout = Source.TextLayout;

            // Text and caret are clipped to the inner bounds; the image is drawn after Restore, so
            // it is not clipped to them.
            context.ClipSave(innerBounds);
            
            if (innerBounds.HasArea)
            {
                // Selected views draw with the selection effects, others with the normal effects,
                // each merged with their defaults.
                layout.DefaultTextEffects = ThemeFlags.IsSelected()
                    ? Source.DefaultSelectionTextEffects | Source.SelectionTextEffects
                    : Source.DefaultTextEffects | Source.TextEffects;

                // The text runtime receives the event's clip region narrowed to the inner bounds.
                var clip = e.ClipRegion.Clone().And(innerBounds);

                TextRuntime.Default.DrawTextLayout(
                    context, clip, DrawTextFlags.None,
                    e.Bounds.Location + Source.TextOffset,
                    layout);
            }

            if (Source.IsCaretVisible())
            {
                // The caret rect is translated from view-local coordinates into the event's
                // drawing coordinates.
                var caretRect = e.TranslateFromLocal(Source.GetCaretRect());
                context.FillRect(CaretBrush, caretRect);
            }

            context.Restore();

            if (Source.Image != null)
            {
                // Only Left and Right alignments draw the image, vertically centered at that edge
                // of the inner bounds.
                if (Source.ImageAlignment == XLeftRightAlignment.Left)
                {
                    Source.Image.Draw(context, innerBounds.AlignCopy(Source.Image.Size, RectAlignment.LeftCenter), 256, ThemeFlags);
                }
                else if (Source.ImageAlignment == XLeftRightAlignment.Right)
                {
                    Source.Image.Draw(context, innerBounds.AlignCopy(Source.Image.Size, RectAlignment.RightCenter), 256, ThemeFlags);
                }
            }
        }

        protected virtual Brush CaretBrush
        {
            // The caret shares the brush of the unselected text effects.
            get { return (Source.DefaultTextEffects | Source.TextEffects).Brush; }
        }
    }
}
