/*
 * Paints an XListView row by row, skipping rows outside the clip region, and hands each row's
 * content to the source's item handler. Each row's colours come from GetTextEffects, which picks
 * selection, plain or alternate-row effects and then dims disabled or non-selectable items. The
 * property setters request a repaint only when the value actually changes and a source is
 * attached.
 */
using System;
using Skybound;
using Skybound.Responsive;
using Skybound.Selective;
using Skybound.TextRendering;
namespace Skybound.XApp.Cairo
{
	public class CairoListViewRenderer<TListView> : XViewRenderer<TListView>, ICairoListViewRenderer
		where TListView : XListView
	{
		protected static readonly TextEffects DefaultTextEffects = CairoTheme.Brush (0, 256);

		TextEffects _TextEffects;
		public TextEffects TextEffects
		{
			get
			{
				return _TextEffects;
			}
			set
			{
				if (_TextEffects != value)
				{
					_TextEffects = value;
					if (Source != null)
						Source.RequestRepaint ();
				}
			}
		}

		TextEffects _SelectionTextEffectsFocused;
		public TextEffects SelectionTextEffectsFocused
		{
			get
			{
				return _SelectionTextEffectsFocused;
			}
			set
			{
				if (_SelectionTextEffectsFocused != value)
				{
					_SelectionTextEffectsFocused = value;
					// Only the selected row's bounds are invalidated; when nothing is selected
					// (index -1), no repaint is requested.
					if (Source != null && Source.SelectedIndex >= 0)
						Source.RequestRepaint (Source.GetItemLocalBounds (Source.SelectedIndex));
				}
			}
		}

		TextEffects _SelectionTextEffectsUnfocused;
		public TextEffects SelectionTextEffectsUnfocused
		{
			get
			{
				return _SelectionTextEffectsUnfocused;
			}
			set
			{
				if (_SelectionTextEffectsUnfocused != value)
				{
					_SelectionTextEffectsUnfocused = value;
					if (Source != null && Source.SelectedIndex >= 0)
						Source.RequestRepaint (Source.GetItemLocalBounds (Source.SelectedIndex));
				}
			}
		}

		Brush _AlternateBackBrush;
		public Brush AlternateBackBrush
		{
			get
			{
				return _AlternateBackBrush;
			}
			set
			{
				if (_AlternateBackBrush != value)
				{
					_AlternateBackBrush = value;
					if (Source != null)
						Source.RequestRepaint ();
				}
			}
		}

		/// <summary>
		/// Repaints when there is a selection and the view either holds focus or has unfocused
		/// selection effects set, because the selection's look then depends on focus.
		/// </summary>
		void NotifyRepaint (IChannelEnumerator<bool> opt)
		{
			if (Source != null && (Source.ContainsFocus || SelectionTextEffectsUnfocused != TextEffects.Empty))
			{
				if (Source.SelectedIndex >= 0)
					Source.RequestRepaint ();
			}
		}

		[EventHandler]
		protected virtual void DrawContent (object sender, XDrawEventArgs e)
		{
			var clipBounds = e.ClipRegion.GetBounds ();

			var itemHandler = Source.ItemHandler;
			var font = itemHandler.FontAttributes;
			var itemPadding = itemHandler.ItemPadding;
			var themeFlags = ThemeFlags;

			var styles = DefaultTextEffects | TextEffects;
			
			for (int index = 0; index < Source.Items.Count; index++) {
				Rect32 itemBounds = e.TranslateFromLocal (Source.GetItemLocalBounds (index));
				
				// Rows are expected in increasing Y order, so the loop stops at the first row
				// starting below the clip bottom.
				if (itemBounds.Y > clipBounds.Bottom)
					break;
				
				// Rows outside the clip region and zero-area rows are skipped but do not end the
				// loop.
				if (!e.ClipRegion.IntersectsWith (itemBounds) || !itemBounds.HasArea)
					continue;

				var styles1 = GetTextEffects (themeFlags, index);

				OnDrawItemBackground (e, index, itemBounds, styles1.Highlight);
				OnDrawItemContent (e, index, itemBounds, font, styles1);
			}
		}

		protected virtual TextEffects GetTextEffects (XThemeFlags themeFlags, int index)
		{
			TextEffects r;
			// Selection effects apply to the selected row, or to every row when the flags already
			// carry Selected; focused or unfocused effects are chosen from the flags.
			if (index == Source.SelectedIndex || (themeFlags & XThemeFlags.Selected) != 0)
			{
				r = SelectionTextEffectsForFlags (themeFlags | XThemeFlags.Selected, SelectionTextEffectsFocused, SelectionTextEffectsUnfocused, SelectionTextEffectsUnfocused);
			}
			else
			{
				r = DefaultTextEffects | TextEffects;
				// Odd indices (the second, fourth and later rows) get AlternateBackBrush as their
				// highlight, but only when that brush is not empty.
				if (index % 2 == 1)
				{
					var brush = AlternateBackBrush;
					if (!brush.IsEmpty)
						r.Highlight = AlternateBackBrush;
				}
			}
			
			// A disabled view wins and blends the text brush halfway toward 50% gray; otherwise
			// non-selectable items get a fixed gray of 96 in the dark theme or 192 in the light
			// theme.
			if ((themeFlags & XThemeFlags.Disabled) != 0)
				r.Brush = r.Brush.Blend (ColorD.Gray50, 0.5f);
			else if (!Source.ItemHandler.IsSelectable (Source.Items [index]))
				r.Brush = Brush.FromGray (CairoTheme.Dark ? 96 : 192);

			return r;
		}
		
		protected virtual void OnDrawItemBackground (XDrawEventArgs e, int index, RectD itemBounds, Brush backBrush)
		{
			// Empty or transparent brushes skip the fill entirely, leaving whatever lies below
			// visible.
			if (!backBrush.IsEmpty && !backBrush.IsTransparent)
			{
				var c = e.Context ();
				c.FillRect (backBrush, itemBounds);
			}
		}
		
		protected virtual void OnDrawItemContent (XDrawEventArgs e, int index, RectD itemBounds, FontAttributes font, TextEffects textEffects)
		{
			Source.ItemHandler.DrawItem (e, index, itemBounds, font, textEffects);
		}
	}
}
