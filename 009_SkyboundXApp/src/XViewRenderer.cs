/*
 * Adds view state to the visual renderer's flags: Disabled, Focused and AcceptButton. It also
 * picks selection text effects from focus and window activity.
 */
using Skybound.TextRendering;

namespace Skybound.XApp
{
	/// <summary>
	/// Asscociates the renderer with the view.
	/// </summary>
	public class XViewRenderer<TView> : XVisualRenderer<TView> where TView : XView
	{
		public override XThemeFlags ThemeFlags
		{
			get
			{
				var result = base.ThemeFlags;

				// Disabled
				if (!this.Source.IsEnabled)
				{
					// A disabled view keeps WindowInactive and everything outside MouseFlags. It
					// returns before Focused and AcceptButton are considered.
					return XThemeFlags.Disabled | (result & XThemeFlags.WindowInactive) | (result & ~XThemeFlags.MouseFlags);
				}

				// Focused
				if (this.Source.ContainsFocus)
				{
					result |= XThemeFlags.Focused;
				}

				// AcceptButton
				if ((this.Source as IXDialogButton).IfNotNull(btn => btn.DialogResult != XDialogResult.Cancel))
				{
					// A non-Cancel dialog button gets the mark when it has focus. It also gets it
					// when it is the dialog's AcceptButton and focus is not on another non-Cancel
					// dialog button.
					if (this.Source.IsFocused || this.Source.DialogView.IfNotNull(dialog => (dialog.AcceptButton == this.Source
						&& !((dialog as XView).IfNotNull(dialogView => dialogView.FocusedDescendant as IXDialogButton)).IfNotNull(btn => btn.DialogResult != XDialogResult.Cancel))))
					{
						result |= XThemeFlags.AcceptButton;
					}
				}

				// Return
				return result;
			}
		}

		protected static readonly TextEffects SelectionTextEffects = new TextEffects(Brush.FromGray(0x100), Brush.FromHsl(152, 112, 144));
		protected static readonly TextEffects SelectionTextEffectsInactive = new TextEffects(Brush.FromGray(0x00), Brush.FromHsl(152, 28, 216));

		protected static TextEffects SelectionTextEffectsForFlags(XThemeFlags flags, TextEffects optionalFocused = default(TextEffects), TextEffects optionalUnfocused = default(TextEffects), TextEffects optionalInactive = default(TextEffects))
		{
			// An inactive window takes precedence over focus. Both non-focused cases share the
			// inactive base effects but add different optional extras.
			if (flags.IsWindowInactive())
			{
				return SelectionTextEffectsInactive | optionalInactive;
			}
			if (!flags.IsFocused())
			{
				return SelectionTextEffectsInactive | optionalUnfocused;
			}
			return SelectionTextEffects | optionalFocused;
		}
	}
}
