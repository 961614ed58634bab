/*
 * Declares the text effects and alternate row brush a Cairo list view renderer exposes for
 * adjustment.
 */
namespace Skybound.XApp.Cairo
{
    public interface ICairoListViewRenderer
    {
        Skybound.TextRendering.TextEffects TextEffects { get; set; }

        Skybound.TextRendering.TextEffects SelectionTextEffectsFocused { get; set; }

        Skybound.TextRendering.TextEffects SelectionTextEffectsUnfocused { get; set; }
            
        Skybound.Brush AlternateBackBrush { get; set; }
    }
}
