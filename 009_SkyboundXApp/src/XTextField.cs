/*
 * Extends the text view into an editable field whose text layout does not always mirror Text: an
 * empty field shows cue text, password mode masks each character, and trail text follows the
 * entered text. Every replacement goes through ReplaceTextLayoutText, which decides what the
 * layout holds. Attribute-map advice handlers restyle the cue and trail spans and are hooked only
 * while those texts are non-empty. The field keeps its own scroll offset, moving it on selection
 * changes so the caret stays inside the padded text area and clamping it after edits. A
 * cancellable Validating event decides whether the field may take focus.
 */
using System;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.TextRendering;
using ComponentModel = System.ComponentModel;

namespace Skybound.XApp
{
    /// <summary>
    /// An editable text view that supports cue text, trail text and password masking.
    /// </summary>
    public class XTextField : XTextView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XTextField"/> class.
        /// </summary>
        public XTextField()
        {
            Selectable = true;
            Editable = true;
            CacheTextLayout = true;
        }

        /// <summary>
        /// A read-only field can't receive focus.
        /// </summary>
        public override Boolean IsFocusable { get { return Editable; } }

        protected override XTextExpansion DefaultExpansion
        {
            // Single-line fields use Height expansion; multi-line fields use none.
            get { return MultiLine ? XTextExpansion.None : XTextExpansion.Height; }
        }

        // ---------- CueText ----------

        private static readonly KeyValueComponent.Flag ShowingCueTextFlag = KeyValueComponent.Flag.Create(typeof(XTextField));

        /// <summary>
        /// Adjusts text replacements to take into account the cue text.
        /// </summary>
        protected override void ReplaceTextLayoutText(Int32 index, Int32 length, String inserted, Boolean isInitialReplacement)
        {
            // Replacing the whole layout with empty text while a cue is set puts the cue into the
            // layout instead of leaving it empty.
            if ((!ShowingCueText) && (index == 0) && (length == TextLayout.TextLength) &&
                (inserted == "") && (CueText.Length > 0))
            {
                ShowingCueText = true;
                inserted = CueText;
            }
            else
            {
                // While the cue is shown, the layout holds the cue rather than user text, so any
                // edit replaces the whole layout. Example: typing a character with the cue
                // "Search" showing replaces all six cue characters.
                if (ShowingCueText)
                {
                    ShowingCueText = false;
                    index = 0;
                    length = TextLayout.TextLength;
                }

                // One ● per character keeps the lengths equal, so indexes into Text still match
                // indexes into the layout.
                inserted = IsPasswordField ? new String('●', inserted.Length) : inserted;

                if (isInitialReplacement)
                {
                    // Trail text is appended only on the initial replacement; setting TrailText
                    // later rewrites that span itself.
                    inserted += TrailText;
                }
            }

            base.ReplaceTextLayoutText(index, length, inserted, false);
        }

        private Boolean ShowingCueText
        {
            get { return GetFlag(ShowingCueTextFlag); }
            set { SetFlag(ShowingCueTextFlag, value); }
        }

		#region README Borderless

		// ---------- Borderless ----------
		
		private static readonly KeyValueComponent.Flag BorderlessFlag = KeyValueComponent.Flag.Create(typeof(XTextField));
		private static readonly Object BorderlessChangedEvent = new Object();
		
		protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
		{
			base.OnOffsetBoundsChanged(e);
			
			Rect32 old = e.OldBounds;
			
			// Repaints only when the view was resized at the same location and has a border. The
			// repainted area is the overlap of the old and new sizes less padding, starting at the
			// padded origin.
			if ((old.Location == OffsetLocation) && !Borderless)
			{
				var padding = TextPadding;
				Size32 invalid = Size32.Min(e.OldBounds.Size - padding.Size, Size - padding.Size);
				RequestRepaint(new Rect32(OffsetBounds.DeflateCopy(padding).Location, invalid), true);
			}
		}
		
		/// <summary>
		/// Taking focus is refused when a Validating handler cancels.
		/// </summary>
		public override Boolean MayTakeFocus() { return Validate(); }
		
		public Boolean Validate()
		{
			// Returns false if any Validating handler sets Cancel, and true when there are no
			// handlers.
			var e = new ComponentModel.CancelEventArgs();
			OnValidating(e);
			return !e.Cancel;
		}

		public event ComponentModel.CancelEventHandler Validating
		{
			add { Events.AddHandler(ValidatingEvent, value); }
			remove { Events.RemoveHandler(ValidatingEvent, value); }
		}
		private static readonly Object ValidatingEvent = new Object();
		protected virtual void OnValidating(ComponentModel.CancelEventArgs e)
		{
			var handler = Events[ValidatingEvent] as ComponentModel.CancelEventHandler;
			if (handler != null) { handler(this, e); }
		}

		/// <summary>
		/// Gets or sets whether this <see cref="XTextField"/> is drawn without its border and opaque background and
		/// treats the background area like the margin area.
		/// </summary>
		[ComponentModel.Description("Specifies whether this view is drawn without a border or padding.")]
		[ComponentModel.DefaultValue(false)]
		[ComponentModel.Category("Appearance")]
		public Boolean Borderless
		{
			get { return GetFlag(BorderlessFlag); }
			set
			{
				// Acts only on a real change; it requests a repaint and a position update before
				// raising BorderlessChanged.
				if (value != Borderless)
				{
					SetFlag(BorderlessFlag, value);

					RequestRepaint();
					InvalidatePosition();
					OnBorderlessChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when the <see cref="Borderless"/> property has changed.
		/// </summary>
		public event EventHandler BorderlessChanged
		{
			add { Events.AddHandler(BorderlessChangedEvent, value); }
			remove { Events.RemoveHandler(BorderlessChangedEvent, value); }
		}

		/// <summary>
		/// Raises the <see cref="BorderlessChanged"/> event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected virtual void OnBorderlessChanged(EventArgs e)
		{
			(Events[BorderlessChangedEvent] as EventHandler)?.Invoke(this, e);
		}
		#endregion

		#region README CueText
		
		// ---------- CueText ----------
		
		private static readonly Object CueTextProperty = new Object();
		
		
		/// <summary>
		/// Gets or sets the instructional text displayed when there is no other text.
		/// </summary>
		[ComponentModel.Description("The instructional text displayed in the field when there is no text entered.")]
		[ComponentModel.Category("Appearance")]
		[ComponentModel.DefaultValue("")]
		public String CueText
		{
			// An empty value is stored as null, and the getter maps a missing value back to "", so
			// callers never see null.
			get { return GetProperty(CueTextProperty, "") ?? ""; }
			set
			{
				if (SetProperty(CueTextProperty, String.IsNullOrEmpty(value) ? null : value, ""))
				{
					// when this is no longer set, disable the advice to increase performance
					if (CueText.Length > 0)
					{
						// The cue styling handler stays hooked only while there is a cue.
						ProcessAttributeMapAdvice += CueText_ProcessAttributeMapAdvice;
					}
					else
					{
						ProcessAttributeMapAdvice -= CueText_ProcessAttributeMapAdvice;
					}
				   
					// update text layout when cue text is displayed
					if (ShowingCueText || ((Text.Length == 0) && (CueText.Length > 0)))
					{
						// Writes to TextLayout directly, bypassing ReplaceTextLayoutText, so the
						// cue is neither masked nor followed by trail text; a null value clears
						// the layout.
						TextLayout.ReplaceText(0, TextLayout.TextLength, value ?? "");
						
						// recompute attributes
						UpdateTextLayoutAttributeMap();
						
						// The flag follows whether a cue now fills the layout.
						ShowingCueText = !String.IsNullOrEmpty(value);
					}

					// An empty field displays the cue, so it needs repainting.
					if (Text.Length == 0)
					{
						RequestRepaint();
					}
				}
			}
		}

		// ---------- CueTextEffects ----------

		private AttributeMap CueText_ProcessAttributeMapAdvice(AttributeMap map, Func<AttributeMap, AttributeMap> proceed)
		{
			// While the cue is shown, the combined text and cue effects are applied to the span
			// from 0 to the cue's length; otherwise the map passes through unchanged.
			return proceed(ShowingCueText ? map.ApplyTextEffects(0, CueText.Length, TextEffects | CueTextEffects) : map);
		}

		/// <summary>
		/// Gets or sets the index at which the caret blinks when the cue text is displayed.
		/// </summary>
		[ComponentModel.Description("The the index at which the caret blinks when the cue text is displayed.")]
		[ComponentModel.Category("Appearance")]
		[ComponentModel.DefaultValue(0)]
		public Int32 CueTextCaretIndex
		{
			get { return GetProperty(CueTextCaretIndexProperty, 0); }
			set
			{
				// Negative values are stored as 0; a repaint is needed only while the cue is
				// visible.
				if (SetProperty(CueTextCaretIndexProperty, Math.Max(0, value), 0) && ShowingCueText)
				{
					RequestRepaint();
				}
			}
		}
		private static readonly Object CueTextCaretIndexProperty = new Object();
		
		public override Rect32 GetCaretRect()
		{
			Rect32 caret = base.GetCaretRect();

			// Moves the caret right by the width of the cue clusters before the index, capped at
			// the layout length. Example: index 3 with clusters spanning x = 2 to x = 20 adds 18
			// to caret.X.
			if ((CueTextCaretIndex > 0) && ShowingCueText)
			{
				var clusters = TextLayout.GetClusterFrames(0, Math.Min(Math.Max(0, CueTextCaretIndex), TextLayout.TextLength));
				if (clusters.Count > 0)
				{
					caret.X += (Int32)(clusters.Last().Bounds.Right - clusters.First().Bounds.X);
				}
			}

			return caret;
		}

		/// <summary>
		/// Gets or sets the effects applied to the cue text.
		/// </summary>
		public TextEffects CueTextEffects
		{
			get { return GetProperty(CueTextEffectsProperty, TextEffects.Empty); }
			set
			{
				// Restyles and repaints only when a non-empty cue is on screen.
				if (SetProperty(CueTextEffectsProperty, value, TextEffects.Empty) &&
					ShowingCueText && (CueText.Length > 0))
				{
					UpdateTextLayoutAttributeMap();
					RequestRepaint();
				}
			}
		}
		private static readonly Object CueTextEffectsProperty = new Object();
		#endregion

		#region README TrailText

		// ---------- TrailText ----------
		
		private static readonly Object TrailTextProperty = new Object();
		
		/// <summary>
		/// Gets or sets the text displayed after the text entered into the field.
		/// </summary>
		[ComponentModel.Description("The grayed text displayed after the text entered into the field.")]
		[ComponentModel.Category("Appearance")]
		[ComponentModel.DefaultValue("")]
		public String TrailText
		{
			get { return GetProperty(TrailTextProperty, "") ?? ""; }
			set
			{
				// The old trail is captured first; its length locates the span to replace and
				// decides whether to hook or unhook the handler.
				String old = TrailText;

				if (SetProperty(TrailTextProperty, String.IsNullOrEmpty(value) ? null : value, ""))
				{
					// Hooks on a change from empty to non-empty and unhooks on the reverse, so
					// switching between two non-empty trails keeps a single subscription.
					if ((old.Length == 0) && !String.IsNullOrEmpty(value))
					{
						ProcessAttributeMapAdvice += XTextField_ProcessAttributeMapAdvice;
					}
					else if ((old.Length > 0) && String.IsNullOrEmpty(value))
					{
						ProcessAttributeMapAdvice -= XTextField_ProcessAttributeMapAdvice;

					}

					RequestRepaint();

					// Without a layout there is nothing to rewrite; the initial replacement
					// appends the trail later.
					if (IsTextLayoutCreated)
					{
						// Replaces the old trail span at the end of the layout with the new one.
						// Example: Text "12", old " kg", new " lb" replaces 3 characters at index
						// 2.
						base.ReplaceTextLayoutText(Text.Length, old.Length, value ?? "", false);

						// recompute attributes
						UpdateTextLayoutAttributeMap();
					}
				}
			}
		}

		// ---------- TrailTextEffects ----------

		private AttributeMap XTextField_ProcessAttributeMapAdvice(AttributeMap map, Func<AttributeMap, AttributeMap> proceed)
		{
			// Trail effects cover TrailText.Length characters starting at StringPublisher.Length.
			return proceed(map.ApplyTextEffects(StringPublisher.Length, TrailText.Length, TrailTextEffects));
		}

		/// <summary>
		/// Gets or sets the effects applied to the trail text.
		/// </summary>
		public TextEffects TrailTextEffects
		{
			get { return GetProperty(TrailTextEffectsProperty, TextEffects.Empty); }
			set
			{
				if (SetProperty(TrailTextEffectsProperty, value, TextEffects.Empty) && (TrailText.Length > 0))
				{
					UpdateTextLayoutAttributeMap();
					RequestRepaint();
				}
			}
		}
		private static readonly Object TrailTextEffectsProperty = new Object();
		
		// ---------- SetTextTrimTrail ----------
		
		/// <summary>
		/// Sets the value of the <see cref="Text"/> after removing a trailing instance of the <see cref="TrailText"/>.
		/// </summary>
		public void SetTextTrimTrail(String text)
		{
			// Example: with trail " kg", "5 kg" sets Text to "5"; text without the trail, null or
			// empty is assigned unchanged.
			if (!String.IsNullOrEmpty(text) && text.EndsWith(TrailText))
			{
				Text = text.Substring(0, text.Length - TrailText.Length);
			}
			else
			{
				Text = text;
			}
		}
		#endregion

		// ---------- Undo ----------

		protected override void OnTextEdited(StringPublisherEventArgs e)
		{
			base.OnTextEdited(e);

			// An edit can shrink the text, so the scroll offset is clamped again.
			EnforceMaximumScrollOffset();
		}

        // ---------- IsPasswordField ----------

        private static readonly KeyValueComponent.Flag IsPasswordFieldFlag = KeyValueComponent.Flag.Create(typeof(XTextField));

        /// <summary>
        /// Gets or sets whether the text field replaces its used characters with obscured circles.
        /// </summary>
        [ComponentModel.Description("Whether black circles are used in place of the characters of this text field.")]
        [ComponentModel.Category("Appearance")]
        [ComponentModel.DefaultValue(false)]
        public Boolean IsPasswordField
        {
            get { return GetFlag(IsPasswordFieldFlag); }
            set
            {
                if (GetFlag(IsPasswordFieldFlag) != value)
                {
                    SetFlag(IsPasswordFieldFlag, value);
                    // The caret is reset to the end of the text after the masking changes.
                    Select(Text.Length, 0);
                    RequestRepaint();
                }
            }
        }

		// ---------- ScrollOffset / EnforceMaximumScrollOffset / EnsureCaretVisible ----------

		private Point32 _ScrollOffset;

        protected override void OnSelectionChanged(EventArgs e)
        {
            // Ends the composition before the caret is scrolled into view.
            EndComposition(true);

            // Scrolls to the caret first, then clamps, so the result stays within the text's
            // extent.
            EnsureCaretVisible();
            EnforceMaximumScrollOffset();

            base.OnSelectionChanged(e);

            if (IsFocused && (Window != null))
            {
                // Only for a focused field in a window; after layout finishes, the caret rectangle
                // is scrolled into view within its containers.
                if (IsDragSelectableAtPoint(GetCaretRect().Location))
                {
                    PerformOnLayoutFinished(() => { ScrollIntoView(GetCaretRect()); });
                }
            }
        }
        
		/// <summary>
		/// Gets the scroll offset of the text.
		/// </summary>
		public Point32 ScrollOffset
		{
			get { return _ScrollOffset; }
			private set
			{
				// Repaints only when the offset actually changes.
				if (_ScrollOffset != value)
				{
					_ScrollOffset = value;
					RequestRepaint();
				}
			}
		}
		
		/// <summary>
		/// Example: a base offset of (4, 2) and a scroll of (30, 0) give (-26, 2), drawing the text
		/// 30 units to the left.
		/// </summary>
		public override Point32 TextOffset { get { return base.TextOffset - ScrollOffset; } }
		
		/// <summary>
		/// Ensures the current caret location is within view.
		/// </summary>
        public void EnsureCaretVisible()
        {
            // The padded local bounds are the visible text area.
            var textArea = LocalBounds.DeflateCopy(TextPadding);
            var caretRect = GetCaretRect();
            var scrollOffset = _ScrollOffset;

            // Shifts each axis by the smallest amount that brings the caret inside. Example: area
            // right edge 100 and caret right edge 112 add 12 to X.
            if (caretRect.X < textArea.X)
            {
                scrollOffset.X -= textArea.Left - caretRect.X;
            }
            else if (caretRect.Right > textArea.Right)
            {
                scrollOffset.X += caretRect.Right - textArea.Right;
            }

            if (caretRect.Y < textArea.Y)
            {
                scrollOffset.Y -= textArea.Top - caretRect.Y;
            }
            else if (caretRect.Bottom > textArea.Bottom)
            {
                scrollOffset.Y += caretRect.Bottom - textArea.Bottom;
            }

            ScrollOffset = scrollOffset;
        }

		public void EnforceMaximumScrollOffset()
		{
            Rect32 textArea = (LocalBounds).DeflateCopy(TextPadding);

            // With no room to show text, scrolling is reset.
            if ((textArea.Width <= 0) || (textArea.Height <= 0))
            {
                ScrollOffset = Point32.Empty;
                return;
            }
            else
            {
                Size32 textSize = TextLayout.GetSize();
				Point32 scroll = _ScrollOffset;
				// The upper bound for X is the text width minus the area width plus 2. Example:
				// text 300 wide in an area 100 wide gives a maximum of 202; narrower text gives a
				// negative bound, which Max turns into 0.
				scroll.X = Math.Max(Math.Min(scroll.X, textSize.Width - (textArea.Width - 2)), 0);
				scroll.Y = Math.Max(Math.Min(scroll.Y, textSize.Height - textArea.Height), 0);
				ScrollOffset = scroll;
            }
        }

        public Rect32 GetCompositionRect()
        {
            // The rectangle runs from the frame at SelectionEnd to the frame just past the
            // composition string.
            TextFrame start = GetTextFrameAtIndex(SelectionEnd);
            TextFrame end = GetTextFrameAtIndex(SelectionEnd + CompositionString.Length);
            var caretMetrics = GetCaretMetrics();

            // Right-to-left frames use their right edge as the leading edge.
            Double right = end.IsRightToLeft ? end.Bounds.Right : end.Bounds.Left;
            Double left = start.IsRightToLeft ? start.Bounds.Right : start.Bounds.Left;

            // The vertical extent runs from the frame's top plus the caret offset down to the
            // frame's top plus the caret height.
            return RectD.FromLTRB(left, start.Bounds.Y + caretMetrics.OffsetY, right, start.Bounds.Y + caretMetrics.Height).ToRect32();
        }

        /// <summary>
        /// Vertical offset and height of the caret relative to the top of a text frame.
        /// </summary>
        public struct CaretMetrics
        {
            public readonly Int32 OffsetY;
            public readonly Int32 Height;

            public CaretMetrics(Int32 offsetY, Int32 height)
            {
                OffsetY = offsetY;
                Height = height;
            }
        }

        public CaretMetrics GetCaretMetrics()
        {
            // Combines the default and field font attributes; GetFontFace throws
            // InvalidOperationException when no default text runtime exists. The offset is always
            // 0 and the height is the font's line height.
            var metrics = (DefaultFontAttributes | FontAttributes).GetFontFace().Metrics;
            return new CaretMetrics(0, (Int32)metrics.Height);
        }
    }
}
