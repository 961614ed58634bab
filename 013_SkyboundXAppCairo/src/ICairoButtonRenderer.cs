/*
 * Declares the settings a Cairo button renderer exposes so other code can adjust its padding,
 * alignment, font, highlight brush, theme and displayed text, and measure text.
 */
using Skybound.TextRendering;

namespace Skybound.XApp.Cairo
{
    public interface ICairoButtonRenderer
    {
        Padding32 ContentPaddingExtra { get; set; }

        XHorizontalAlignment ContentAlignment { get; set; }

        FontAttributes FontAttributes { get; set; }
        
        System.Func<Brush, Brush> AdjustHighlightBrush { get; set; }

        bool AlwaysHighlighted { get; set; }

        Size32 MeasureSizeForText(string text);

        string CompressedText { get; set; }

        string DisplayedText { get; set; }

        XTheme ThemeOverride { get; set; }
    }
}
