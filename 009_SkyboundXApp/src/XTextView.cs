using System;
using System.Linq;
using System.Collections.Generic;
using System.Media;
using System.ComponentModel;
using Skybound.Responsive;
using Skybound.Selective;
using Skybound.TextRendering;

namespace Skybound.XApp
{
	/// <summary>
	///  Provides text display functionality.
	/// </summary>
	[ToolboxItem(false)]
	public class XTextView : XView, IXCaretNavigation
	{
		#region Caret
		//------------------------------
		private static XTextView _CaretOwner;
		/// <summary>
		/// Shared by all text views. It is non-null only while the caret owner is editable and the
		/// platform blink time is positive; UpdateBlinkTimer cancels it and sets it to null
		/// otherwise.
		/// </summary>
		private static IXEventLoopCallback BlinkTimer;
		/// <summary>
		/// The current blink phase. IsCaretVisible reports a visible caret only while this is true,
		/// and each timer tick flips it.
		/// </summary>
		private static bool BlinkTimerOn;
		//------------------------------
		private static readonly Skybound.Responsive.KeyValueComponent.Flag
			CacheTextLayoutFlag = Skybound.Responsive.KeyValueComponent.Flag.Create(typeof(XTextView));

		//------------------------------
		/// <summary>
		///  Gets or sets the current caret owner if there is one.
		/// </summary>
		public static XTextView CaretOwner
		{
			get { return _CaretOwner; }
			set
			{
				// Only a real change repaints, updates the blink timer and raises
				// CaretOwnerChanged; assigning the same view again does nothing.
				if (_CaretOwner != value)
				{
					if (_CaretOwner != null)
					{
						// The old owner's caret area is repainted so its last drawn caret is
						// erased, because IsCaretVisible returns false for that view once
						// ownership moves.
						_CaretOwner.RequestRepaintCaret();
					}
					_CaretOwner = value;
					// UpdateBlinkTimer reads _CaretOwner, so it must run after the new owner is
					// stored.
					UpdateBlinkTimer();

					// Raised with a null sender because ownership is static and belongs to no
					// single view.
					if (CaretOwnerChanged != null)
						CaretOwnerChanged(null, EventArgs.Empty);
				}
			}
		}
		public static event EventHandler CaretOwnerChanged;

		//------------------------------
		private static void UpdateBlinkTimer()
		{
			// With no owner, or an owner that is not editable, blinking stops: the phase is forced
			// off, the owner's caret is repainted away and the shared timer is cancelled.
			if (_CaretOwner == null || !_CaretOwner.Editable)
			{
				BlinkTimerOn = false;
				if (_CaretOwner != null)
				{
					_CaretOwner.RequestRepaintCaret();
				}
				if (BlinkTimer != null)
				{
					BlinkTimer.Cancel();
					BlinkTimer = null;
				}
			}
			else
			{
				// A blink time of zero or less schedules no timer, and ResetBlinkTimer then does
				// nothing, so the phase is left as it was.
				if (BlinkTimer == null && XPlatform.Current.CaretBlinkTime > 0)
				{
					BlinkTimer = XEventLoop.Current.ScheduleCallback(
						BlinkTimerCallback, XPlatform.Current.CaretBlinkTime, true);
				}
				// Restarting the phase makes the caret appear at once when ownership or
				// editability changes.
				ResetBlinkTimer();
			}
		}

		//------------------------------
		/// <summary>
		///  Returns true if the view's caret is visible.
		/// </summary>
		public bool IsCaretVisible()
		{
			// The caret counts as visible only when the phase is on, this view owns the caret and
			// the view is in a window.
			if (BlinkTimerOn && CaretOwner == this && Window != null)
			{
				if (Window.IsActivated)
				{
					return true;
				}
				else if (Window is XOverlay && Window.ParentWindow is XDialog &&
					Window.ParentWindow.IsActivated)
				{
					// An overlay window whose parent is an activated dialog also counts, so a
					// caret in such an overlay keeps blinking while the dialog is active.
					return true;
				}
			}
			return false;
		}

		//------------------------------
		/// <summary>
		///  Resets the blink timer used to control caret visibility.
		/// </summary>
		protected static void ResetBlinkTimer()
		{
			// Without a timer (no editable owner, or blinking disabled) the phase and the repaint
			// are left alone.
			if (BlinkTimer != null)
			{
				// Turning the phase on and restarting the interval keeps the caret solid right
				// after typing or clicking, until the next tick.
				BlinkTimerOn = true;
				BlinkTimer.Reset();

				if (_CaretOwner != null)
				{
					_CaretOwner.RequestRepaintCaret();
				}
			}
		}
		//------------------------------
		/// <summary>
		///  Resets the blink timer used to control caret visibility if this
		///  view is focused.
		/// </summary>
		protected void ResetBlinkTimerIfFocused()
		{
			if (IsFocused)
			{
				ResetBlinkTimer();
			}
		}

		//------------------------------
		private static void BlinkTimerCallback()
		{
			// The owner is read once, so the repaint goes to the view that owned the caret when
			// this tick fired.
			var owner = _CaretOwner;
			BlinkTimerOn = !BlinkTimerOn;
			if (owner != null)
			{
				owner.RequestRepaintCaret();
			}
		}
		//------------------------------
		/// <summary>
		///  Gets the bounds of the caret's current position.
		/// </summary>
		public virtual Rect32 GetCaretRect()
		{
			// The caret is drawn at SelectionEnd, the moving end of the selection, which can be
			// lower than SelectionStart.
			var frame = GetTextFrameAtIndex(SelectionEnd);

			var rect = frame.Bounds.ToRect32();
			// In a right-to-left frame the caret sits at the frame's right edge, moved left by one
			// caret width but never past the frame's left edge. For example, a frame from 40 to 48
			// with caret width 2 gives x 46; a frame from 40 to 41 gives x 40.
			if (frame.IsRightToLeft)
			{
				rect = new Rect32(
					Math.Max(rect.Left, rect.Right - XPlatform.Current.CaretWidth),
					rect.Top, XPlatform.Current.CaretWidth, rect.Height);
			}
			else
			{
				// A left-to-right frame keeps its left edge and only narrows to the caret width.
				rect.Width = XPlatform.Current.CaretWidth;
			}
			return rect;
		}

		//------------------------------
		/// <summary>
		///  Gets the text frame for the character at the given index.
		/// </summary>
		public TextFrame GetTextFrameAtIndex(int index)
		{
			// Negative indexes throw; indexes past the end are clamped to Text.Length below.
			if (index < 0)
				throw new ArgumentException("CharIndex cannot be negative.");

			var frame = new TextFrame();
			if (Text.Length > 0)
			{
				// The index is clamped to Text.Length. FirstOrDefault yields a default frame if
				// the layout returns none for that index.
				frame = TextLayout.GetClusterFrames(Math.Min(index, Text.Length), 1).FirstOrDefault();
				if (index == Text.Length)
				{
					// Don't allow the position to advance past the width of the frame if the cluster frame is
					// the last character.
					frame.Bounds = new RectD(frame.Bounds.Left, frame.Bounds.Y, 0, frame.Bounds.Height);
				}
			}
			else
			{
				// When the text is empty, use the text alignment to position the empty cluster
				var padding = TextPadding;
				// With empty text, the frame starts at the padding's top-left and takes the
				// layout's size; only centred or right alignment shifts it sideways.
				var bounds = new RectD((PointD)padding.TopLeft, (SizeD)TextLayout.GetSize());
				if (ParagraphAlignment == TextAlignment.Center)
				{
					// Centred: add half of the padded width less one caret width. For example, a
					// 100-wide view with padding 10 on each side and caret width 2 gets (80 - 2) /
					// 2 = 39 added to the left padding, giving x 49.
					bounds.X += (LocalBounds.DeflateCopy(padding).Width - XPlatform.Current.CaretWidth) / 2;
				}
				else if (ParagraphAlignment == TextAlignment.Right)
				{
					// Right-aligned: add the whole padded width less one caret width, so the caret
					// ends at the right padding edge.
					bounds.X += (LocalBounds.DeflateCopy(padding).Width - XPlatform.Current.CaretWidth);
				}
				// Returned early, without the TextOffset shift below, because the padding already
				// places this frame in view coordinates.
				return new TextFrame(0, 0, 0, bounds, false, false);
			}
			// Layout frames are in layout coordinates. Shifting them by TextOffset puts them in
			// the view-local coordinates used for repainting and hit testing.
			frame.Bounds = frame.Bounds.OffsetCopy(TextOffset);
			return frame;
		}

		//------------------------------
		/// <summary>
		///  Requests only the caret be repainted.
		/// </summary>
		public void RequestRepaintCaret()
		{
			// Only the caret rectangle at the current SelectionEnd is repainted. Callers that move
			// the caret must call this both before and after the move to erase the old caret and
			// draw the new one.
			RequestRepaint(GetCaretRect());
		}

		//------------------------------
		/// <summary>
		///  Requests only the selection be repainted.
		/// </summary>
		public void RequestRepaintSelection()
		{
			RequestRepaint(GetSelectionRepaintRect());
		}
		//------------------------------
		/// <summary>
		///  Redirects the caret status to this view.
		/// </summary>
		protected override void OnFocusEnter(EventArgs e)
		{
			// The base handling runs first; then this view takes the caret, which restarts the
			// shared blink for it.
			base.OnFocusEnter(e);

			CaretOwner = this;
			ResetBlinkTimer();
		}
		//------------------------------
		/// <summary>
		///  Clears the caret's status from this view.
		/// </summary>
		protected override void OnFocusLeave(EventArgs e)
		{
			base.OnFocusLeave(e);
			// A pending IME composition is committed into the text before focus leaves.
			EndComposition(accept: true);
			// Ownership is cleared only if this view still holds it, so another view that already
			// owns the caret keeps it.
			if (CaretOwner == this)
			{
				CaretOwner = null;
			}
			// Unless a subclass overrides PreserveSelectionOnFocusLeave, the selection collapses
			// onto its moving end.
			if (!PreserveSelectionOnFocusLeave)
			{
				SelectionStart = SelectionEnd;
			}
			// The caret area is repainted so a caret that is no longer shown gets erased.
			RequestRepaintCaret();
		}
		/// <summary>
		///  Gets a value indicating whether the text view should maintain the current selection
		///  even when focus has been lost.
		/// </summary>
		protected virtual bool PreserveSelectionOnFocusLeave
		{
			get { return false; }
		}
		#endregion

		#region Formatting
		//------------------------------
		public XTextView()
		{
			// The publisher's StringChanged handler copies each string edit into the layout, but
			// only if the layout already exists. A layout created later loads the whole string in
			// the TextLayout getter.
			StringPublisher.StringChanged += (s, e) =>
			{
				WithTextLayout((layout) =>
				{
					// false marks an incremental replacement, unlike the full initial load in the
					// TextLayout getter.
					ReplaceTextLayoutText(e.Index, e.Removed.Length, e.Inserted, false);
					// The attribute map is rebuilt after the text changes because selection
					// effects are applied by character index.
					UpdateTextLayoutAttributeMap();
					InvalidatePosition();
				}, null);
			};
		}

		//------------------------------
		private TextLayout _TextLayout;
		/// <summary>
		/// Created on first read and then kept. Creation copies alignment, wrapping, font
		/// attributes and effects, loads the whole current string, and sets size and attribute map.
		/// Because of this, later setters only need to forward changes to a layout that already
		/// exists.
		/// </summary>
		public TextLayout TextLayout
		{
			get
			{
				if (_TextLayout == null)
				{
					_TextLayout = TextRuntime.Default.CreateTextLayout();
					_TextLayout.ParagraphAlignment = ParagraphAlignment;
					_TextLayout.WordWrap = (Overflow == XTextOverflow.WordWrap);
					// The view's own attributes are combined with the defaults by |, the same way
					// the FontAttributes setter does.
					_TextLayout.DefaultFontAttributes = DefaultFontAttributes | FontAttributes;
					_TextLayout.DefaultTextEffects = DefaultTextEffects | TextEffects;
					// ReplaceTextLayoutText reads TextLayout again. _TextLayout is already
					// assigned above, so that read returns this same layout instead of creating a
					// second one.
					ReplaceTextLayoutText(0, 0, StringPublisher.ToString(), true);
					UpdateTextLayoutSize();
					UpdateTextLayoutAttributeMap();
				}
				return _TextLayout;
			}
		}
		protected bool IsTextLayoutCreated
		{
			get { return _TextLayout != null; }
		}
		public bool CacheTextLayout
		{
			get { return GetFlag(CacheTextLayoutFlag); }
			set
			{
				if (GetFlag(CacheTextLayoutFlag) != value)
				{
					SetFlag(CacheTextLayoutFlag, value);
				}
			}
		}

		//------------------------------
		private void WithTextLayout(Action<TextLayout> onCreated, Action otherwise)
		{
			// Runs onCreated with the existing layout, or otherwise if no layout has been created
			// yet. It never creates one, so property changes made before the first use cost
			// nothing.
			if (_TextLayout != null)
			{
				if (onCreated != null)
					onCreated(_TextLayout);
			}
			else
			{
				if (otherwise != null)
					otherwise();
			}
		}

		//------------------------------
		private void UpdateTextLayoutSize()
		{
			if (_TextLayout != null)
			{
				// The layout width leaves out the text padding plus one caret width on the right,
				// so a caret after the last character still fits inside the view.
				_TextLayout.LayoutSize = LocalBounds.DeflateCopy(TextPadding +
					new Padding32(0, 0, XPlatform.Current.CaretWidth, 0)).Size;
			}
		}
		//------------------------------
		public void UpdateTextLayoutAttributeMap()
		{
			if (_TextLayout != null)
			{
				// The stored map goes through ProcessAttributeMap, which adds selection text
				// effects unless advice or HideSelection prevents it.
				_TextLayout.AttributeMap = ProcessAttributeMap(AttributeMap);
			}
		}
		//------------------------------
		/// <summary>
		///  Replaces text in the text layout and updates related states such as
		///  layout size and attribute bindings.
		/// </summary>
		protected virtual void ReplaceTextLayoutText(int index, int length,
			string inserted, bool isInitialReplacement)
		{
			// Reading TextLayout here creates the layout if none exists yet, so _TextLayout is set
			// for the line below.
			if (TextLayout == null)
				throw new InvalidOperationException();

			// In single-line mode each CR and each LF becomes one zero-width space, so the layout
			// text keeps the string's length and character indexes stay aligned. For example,
			// "a\r\nb" becomes a, ZWSP, ZWSP, b: still four characters.
			_TextLayout.ReplaceText(index, length, MultiLine ? inserted :
				inserted.Replace('\n', '\u200B').Replace('\r', '\u200B'));
		}
		//------------------------------
		private readonly StringPublisher _StringPublisher = new StringPublisher();
		public StringPublisher StringPublisher
		{
			get { return _StringPublisher; }
		}
		#endregion

		#region Interaction
		//------------------------------
		private static readonly Skybound.Responsive.KeyValueComponent.Flag
			SelectableFlag = Skybound.Responsive.KeyValueComponent.Flag.Create(typeof(XTextView));
		/// <summary>
		/// Each event and stored property has its own private key object, used with the component's
		/// Events list or property store.
		/// </summary>
		private static readonly object
			SelectableChangedEvent = new object();
		public bool Selectable
		{
			get { return GetFlag(SelectableFlag); }
			set
			{
				if (GetFlag(SelectableFlag) != value)
				{
					SetFlag(SelectableFlag, value);
					OnSelectableChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler SelectableChanged
		{
			add { base.Events.AddHandler(SelectableChangedEvent, value); }
			remove { base.Events.RemoveHandler(SelectableChangedEvent, value); }
		}
		protected virtual void OnSelectableChanged(EventArgs e)
		{
			var handler = base.Events[SelectableChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}
		protected virtual bool IsSelectableAtPoint(Point32 localPoint)
		{
			// The base rule for the I-beam cursor and mouse-down selection. Subclasses can
			// override it to exclude regions by point.
			return Selectable && IsEnabled;
		}
		protected virtual bool IsDragSelectableAtPoint(Point32 localPoint)
		{
			// Drag and double-click selection use this check, which by default is the same as the
			// click rule.
			return IsSelectableAtPoint(localPoint);
		}
		protected override void OnMouseQuery(XMouseQueryEventArgs e)
		{
			// The I-beam cursor is set before the base handling, which can still change it.
			if (IsSelectableAtPoint(e.LocalLocation))
			{
				e.Cursor = XCursor.IBeam;
			}
			base.OnMouseQuery(e);
		}

		//------------------------------
		private static readonly Skybound.Responsive.KeyValueComponent.Flag
			EditableFlag = Skybound.Responsive.KeyValueComponent.Flag.Create(typeof(XTextView));
		private static readonly object
			EditableChangedEvent = new object();
		public bool Editable
		{
			get { return GetFlag(EditableFlag); }
			set
			{
				if (GetFlag(EditableFlag) != value)
				{
					SetFlag(EditableFlag, value);
					OnEditableChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler EditableChanged
		{
			add { base.Events.AddHandler(EditableChangedEvent, value); }
			remove { base.Events.RemoveHandler(EditableChangedEvent, value); }
		}
		protected virtual void OnEditableChanged(EventArgs e)
		{
			// A change in editability affects blinking only for the current caret owner, so the
			// shared timer starts or stops with it.
			if (CaretOwner == this)
			{
				UpdateBlinkTimer();
			}
			var handler = base.Events[EditableChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		//------------------------------
		private static readonly Skybound.Responsive.KeyValueComponent.Flag
			ReadOnlyFlag = Skybound.Responsive.KeyValueComponent.Flag.Create(typeof(XTextView));
		private static readonly object
			ReadOnlyChangedEvent = new object();
		public bool ReadOnly
		{
			get { return GetFlag(ReadOnlyFlag); }
			set
			{
				if (GetFlag(ReadOnlyFlag) != value)
				{
					SetFlag(ReadOnlyFlag, value);
					// The whole view is repainted when read-only state changes, before listeners
					// are told.
					RequestRepaint();
					OnReadOnlyChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler ReadOnlyChanged
		{
			add { base.Events.AddHandler(ReadOnlyChangedEvent, value); }
			remove { base.Events.RemoveHandler(ReadOnlyChangedEvent, value); }
		}
		protected virtual void OnReadOnlyChanged(EventArgs e)
		{
			var handler = base.Events[ReadOnlyChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}
		#endregion

		#region Layout
		//------------------------------
		private static readonly Skybound.Responsive.KeyValueComponent.Flag
			MultiLineFlag = Skybound.Responsive.KeyValueComponent.Flag.Create(typeof(XTextView));
		private static readonly object
			MultiLineChangedEvent = new object();
		public bool MultiLine
		{
			get { return GetFlag(MultiLineFlag); }
			set
			{
				if (GetFlag(MultiLineFlag) != value)
				{
					SetFlag(MultiLineFlag, value);
					// An existing layout reloads the whole string directly when the mode changes.
					WithTextLayout((layout) =>
					{
						layout.ReplaceText(0, StringPublisher.Length, StringPublisher.ToString());
					}, null);
					// Followed by InvalidatePosition, as the other setters that affect text size
					// do.
					InvalidatePosition();
					OnMultiLineChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler MultiLineChanged
		{
			add { base.Events.AddHandler(MultiLineChangedEvent, value); }
			remove { base.Events.RemoveHandler(MultiLineChangedEvent, value); }
		}
		protected virtual void OnMultiLineChanged(EventArgs e)
		{
			var handler = base.Events[MultiLineChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		//------------------------------
		private static readonly object
			OverflowChangedEvent = new object();
		private XTextOverflow _Overflow;
		public XTextOverflow Overflow
		{
			get { return _Overflow; }
			set
			{
				if (_Overflow != value)
				{
					_Overflow = value;
					WithTextLayout((layout) =>
					{
						// Only WordWrap turns on the layout's wrapping; any other overflow value
						// turns it off.
						layout.WordWrap = (value == XTextOverflow.WordWrap);
					}, null);
					InvalidatePosition();
					OnOverflowChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler OverflowChanged
		{
			add { base.Events.AddHandler(OverflowChangedEvent, value); }
			remove { base.Events.RemoveHandler(OverflowChangedEvent, value); }
		}
		protected virtual void OnOverflowChanged(EventArgs e)
		{
			if (base.Events[OverflowChangedEvent] != null)
				((EventHandler)base.Events[OverflowChangedEvent])(this, e);
		}

		//------------------------------
		private static readonly object
			ExpansionProperty = new object();
		private static readonly object
			ExpansionChangedEvent = new object();
		public XTextExpansion Expansion
		{
			// While unset, the getter returns DefaultExpansion, which subclasses can override;
			// ResetExpansion clears the stored value.
			get { return GetProperty(ExpansionProperty, DefaultExpansion); }
			set
			{
				if (SetProperty(ExpansionProperty, value, DefaultExpansion))
				{
					InvalidatePosition();
					OnExpansionChanged(EventArgs.Empty);
				}
			}
		}
		protected virtual XTextExpansion DefaultExpansion
		{
			get { return XTextExpansion.WidthAndHeight; }
		}
		public void ResetExpansion()
		{
			ResetProperty(ExpansionProperty);
		}
		public event EventHandler ExpansionChanged
		{
			add { base.Events.AddHandler(ExpansionChangedEvent, value); }
			remove { base.Events.RemoveHandler(ExpansionChangedEvent, value); }
		}
		protected virtual void OnExpansionChanged(EventArgs e)
		{
			var handler = base.Events[ExpansionChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		//------------------------------
		private TextAlignment _ParagraphAlignment;
		public TextAlignment ParagraphAlignment
		{
			get { return _ParagraphAlignment; }
			set
			{
				if (_ParagraphAlignment != value)
				{
					_ParagraphAlignment = value;
					// Alignment is forwarded only to an existing layout; a layout created later
					// copies it in the TextLayout getter.
					WithTextLayout((layout) =>
					{
						layout.ParagraphAlignment = value;
					}, null);
				}
			}
		}
		#endregion

		#region Text Editing
		//------------------------------ 
		public string Text
		{
			get { return StringPublisher.ToString(); }
			set
			{
				// Assigning Text replaces the whole string without raising FilterTextEdited or
				// TextEdited and without saving an undo snapshot; null becomes an empty string.
				TrySetText(0, StringPublisher.Length, value ?? "",
					raiseTextEdited: false, onTextEdited: null);
			}
		}

		//------------------------------
		private static readonly object
			FilterTextEditedEvent = new object();
		public event EventHandler<XFilterTextEditedEventArgs> FilterTextEdited
		{
			add { base.Events.AddHandler(FilterTextEditedEvent, value); }
			remove { base.Events.RemoveHandler(FilterTextEditedEvent, value); }
		}
		protected virtual void OnFilterTextEdited(XFilterTextEditedEventArgs e)
		{
			var handler = base.Events[FilterTextEditedEvent]
				as EventHandler<XFilterTextEditedEventArgs>;
			if (handler != null) handler(this, e);
		}

		//------------------------------
		private static readonly object
			TextEditedEvent = new object();
		public event StringPublisherEventHandler TextEdited
		{
			add { base.Events.AddHandler(TextEditedEvent, value); }
			remove { base.Events.RemoveHandler(TextEditedEvent, value); }
		}
		protected virtual void OnTextEdited(StringPublisherEventArgs e)
		{
			var handler = base.Events[TextEditedEvent] as StringPublisherEventHandler;
			if (handler != null) handler(this, e);
		}

		//------------------------------
		public virtual bool TryEditText(int selectionStart, int selectionEnd, string replace,
			StringPublisherEventHandler onTextEdited)
		{
			// The public edit entry point. Unlike the Text setter, it runs the filter, saves undo
			// state and raises TextEdited. The two indexes are the ends of a range in either
			// order, not a start and a length.
			return TrySetText(selectionStart, selectionEnd, replace,
				raiseTextEdited: true, onTextEdited: onTextEdited);
		}
		private bool TrySetText(int selectionStart, int selectionEnd, string replace,
			bool raiseTextEdited, StringPublisherEventHandler onTextEdited)
		{
			if (replace == null) replace = "";

			// Verify that start and end are within range.
			selectionStart = Math.Min(Math.Max(selectionStart, 0), StringPublisher.Length);
			selectionEnd = Math.Min(Math.Max(selectionEnd, 0), StringPublisher.Length);

			// The ends are put in order after clamping. For example, with 5 characters, (7, -2)
			// clamps to (5, 0) and is then swapped to (0, 5).
			if (selectionEnd < selectionStart)
			{
				int temp = selectionEnd;
				selectionEnd = selectionStart;
				selectionStart = temp;
			}

			// Prevent unnecessary edits.
			if (selectionEnd - selectionStart > 0 || replace.Length > 0)
			{
				// Reached only for a real edit. An empty range with nothing to insert skips to the
				// final return true, with no events, no undo snapshot and no repaint.
				bool cancel = false;

				// Call filter or text edited events.
				if (raiseTextEdited)
				{
					// The filter receives the position, the text about to be removed and the
					// proposed insertion. It may cancel, or change Inserted, which then becomes
					// the text actually inserted.
					var filterArgs = new XFilterTextEditedEventArgs(selectionStart,
						StringPublisher.ToString(selectionStart, selectionEnd - selectionStart), replace);
					OnFilterTextEdited(filterArgs);
					cancel = filterArgs.Cancel;
					replace = filterArgs.Inserted;
				}

				// Run text changes.
				if (!cancel)
				{
					// The undo snapshot holds the text and selection from before this edit.
					if (raiseTextEdited) SaveUndoState();

					// Cache the original text.
					string removed = StringPublisher.ToString(selectionStart, selectionEnd - selectionStart);

					// Check if text removal will mess up the selection.
					int newLength = Text.Length - (selectionEnd - selectionStart) + replace.Length;
					// The old frame at the edit position is measured before the change, so the
					// repaint below can start from the higher of the old and new tops. Without a
					// layout there is nothing to measure.
					var charRect = _TextLayout == null
						? Rect32.Empty
						: GetTextFrameAtIndex(selectionStart).Bounds.ToRect32FloorCeiling();

					// If the selection would reach past the new end of the text, it is clamped
					// first so it never points past the shortened string. For example, with length
					// 10 and selection 4 to 10, deleting 6 to 10 gives new length 6, so the
					// selection becomes 4 to 6.
					if (AbsoluteSelectionEnd > newLength)
					{
						// Avoid assertions in Select by readjusting selection first.
						int min = Math.Min(newLength, SelectionStart);
						int max = Math.Min(newLength, SelectionEnd);

						// The attribute map update is skipped here because the StringChanged
						// handler rebuilds it after the replace.
						Select(min, max - min, false, true);
					}

					// Change string.
					StringPublisher.Replace(selectionStart, selectionEnd - selectionStart, replace);

					// Update text layout if it exists.
					WithTextLayout((layout) =>
					{
						// This runs after the replace, so it is the new frame at the edit
						// position.
						var bounds = GetTextFrameAtIndex(selectionStart).Bounds.
							ToRect32FloorCeiling();
						if (bounds != Rect32.Empty)
						{
							// Multi-line or non-left-aligned text can reflow or shift whole lines,
							// so everything from the top of the changed line down is repainted at
							// full width. Left-aligned single-line text only needs the area to the
							// right of the edit.
							if (MultiLine || ParagraphAlignment != TextAlignment.Left)
							{
								RequestRepaint(Rect32.FromLTRB(0,
									Math.Min(bounds.Y, charRect.Y),
									Width, Height));
							}
							else
							{
								RequestRepaint(Rect32.FromLTRB(
									bounds.X, bounds.Y, Width, Height));
							}
						}
						else
						{
							// If the new frame comes back empty there is no area to measure, so
							// the whole view is repainted.
							RequestRepaint();
						}
					}, () => { RequestRepaint(); });

					// Raise text edited event.
					if (raiseTextEdited)
					{
						// onTextEdited runs before the TextEdited event, so selection changes
						// supplied by the caller are already in place when subscribers see the
						// edit.
						var textEditedArgs = new StringPublisherEventArgs(
							selectionStart, removed, replace);
						if (onTextEdited != null) onTextEdited(this, textEditedArgs);
						OnTextEdited(textEditedArgs);
					}
					// True means the edit happened; false is returned only when the filter
					// cancelled.
					return true;
				}
				return false;
			}
			return true;
		}
		#endregion

		#region Styling
		//------------------------------
		private static readonly object
			FontAttributesProperty = new object();
		private static readonly object
			FontAttributesChangedEvent = new object();
		[DefaultValue(typeof(FontAttributes), "Empty")]
		public FontAttributes FontAttributes
		{
			get { return GetProperty(FontAttributesProperty, FontAttributes.Empty); }
			set
			{
				if (SetProperty(FontAttributesProperty, value, FontAttributes.Empty))
				{
					WithTextLayout((layout) =>
					{
						// The view's own attributes are combined with DefaultFontAttributes by |,
						// as when the layout is created.
						layout.DefaultFontAttributes = DefaultFontAttributes | value;
					}, null);
					OnFontAttributesChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler FontAttributesChanged
		{
			add { base.Events.AddHandler(FontAttributesChangedEvent, value); }
			remove { base.Events.RemoveHandler(FontAttributesChangedEvent, value); }
		}
		protected virtual void OnFontAttributesChanged(EventArgs e)
		{
			var handler = base.Events[FontAttributesChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		//------------------------------
		private static readonly object
			DefaultFontAttributesAdviceEvent = new object();
		public FontAttributes DefaultFontAttributes
		{
			get
			{
				var advice = base.Events[DefaultFontAttributesAdviceEvent]
					as Responsive.Advice<XTextView, FontAttributes>;
				// Falls back to the platform dialog font. Any registered advice is applied through
				// Responsive.Advice.Run.
				return Responsive.Advice.Run(advice, this, v => XPlatform.Current.DialogFont);
			}
		}
		public event Responsive.Advice<XTextView, FontAttributes>
			DefaultFontAttributesAdvice
		{
			add { Events.AddHandler(DefaultFontAttributesAdviceEvent, value); }
			remove { Events.RemoveHandler(DefaultFontAttributesAdviceEvent, value); }
		}
		/// <summary>
		/// Only one source subscription is kept, stored under the property key
		/// "FontAttributesSource". Setting a new source, or null, cancels the previous
		/// subscription.
		/// </summary>
		public void SetFontAttributesSource(Selective.IChannel<Skybound.TextRendering.FontAttributes> source)
		{
			// Cancel the old subscription, if any.
			var oldSubscription = GetProperty<ICancellable>("FontAttributesSource", null);
			if (oldSubscription != null)
				oldSubscription.Cancel();

			if (source != null)
			{
				// Update FontAttributes whenever the source changes and
				// WindowChannel.IsShown() is true.
				SetProperty<ICancellable>("FontAttributesSource",
					WindowChannel().Where(w => w.IsShownChannel()).
						SelectMany(w => source).
						SubscribeLatest(opt =>
						{
							FontAttributes = opt.GetValueOrDefault();
							// After FontAttributes changes, the attribute map is rebuilt and the
							// position invalidated, because the text size can change.
							UpdateTextLayoutAttributeMap();
							InvalidatePosition();
						}), null);
			}
			else
			{
				SetProperty<ICancellable>("FontAttributesSource", null, null);
			}
		}

		//------------------------------
		private static readonly object
			TextEffectsProperty = new object();
		private static readonly object
			TextEffectsChangedEvent = new object();
		[DefaultValue(typeof(TextEffects), "Empty")]
		public TextEffects TextEffects
		{
			get { return GetProperty(TextEffectsProperty, TextEffects.Empty); }
			set
			{
				if (SetProperty(TextEffectsProperty, value, TextEffects.Empty))
				{
					WithTextLayout((layout) =>
					{
						layout.DefaultTextEffects = DefaultTextEffects | value;
					}, null);
					// Effects changes request a repaint but not an InvalidatePosition.
					RequestRepaint();
					OnTextEffectsChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler TextEffectsChanged
		{
			add { base.Events.AddHandler(TextEffectsChangedEvent, value); }
			remove { base.Events.RemoveHandler(TextEffectsChangedEvent, value); }
		}
		protected virtual void OnTextEffectsChanged(EventArgs e)
		{
			var handler = base.Events[TextEffectsChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		//------------------------------
		private static readonly object
			DefaultTextEffectsAdviceEvent = new object();
		public TextEffects DefaultTextEffects
		{
			get
			{
				var advice = base.Events[DefaultTextEffectsAdviceEvent]
					as Responsive.Advice<XTextView, TextEffects>;
				return Responsive.Advice.Run(advice, this, v => TextEffects.Empty);
			}
		}
		public event Responsive.Advice<XTextView, TextEffects>
			DefaultTextEffectsAdvice
		{
			add
			{
				// Adding or removing advice recomputes the layout's default effects at once, since
				// the getter's result can change.
				Events.AddHandler(DefaultTextEffectsAdviceEvent, value);
				WithTextLayout((layout) =>
				{
					layout.DefaultTextEffects = DefaultTextEffects | TextEffects;
				}, null);
			}
			remove
			{
				Events.RemoveHandler(DefaultTextEffectsAdviceEvent, value);
				WithTextLayout((layout) =>
				{
					layout.DefaultTextEffects = DefaultTextEffects | TextEffects;
				}, null);
			}
		}

		//------------------------------
		private static readonly object
			AttributeMapProperty = new object();
		private static readonly object
			AttributeMapChangedEvent = new object();
		[DefaultValue(typeof(AttributeMap), "Empty")]
		public AttributeMap AttributeMap
		{
			get { return GetProperty(AttributeMapProperty, AttributeMap.Empty); }
			set
			{
				// An empty map is stored as null, so the getter falls back to AttributeMap.Empty,
				// and assigning another empty map does not count as a change.
				if (value == null || value.IsEmpty) value = null;
				if (SetProperty(AttributeMapProperty, value, null))
				{
					UpdateTextLayoutAttributeMap();
					OnAttributeMapChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler AttributeMapChanged
		{
			add { base.Events.AddHandler(AttributeMapChangedEvent, value); }
			remove { base.Events.RemoveHandler(AttributeMapChangedEvent, value); }
		}
		protected virtual void OnAttributeMapChanged(EventArgs e)
		{
			var handler = base.Events[AttributeMapChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		//------------------------------
		private static readonly object
			ProcessAttributeMapAdviceEvent = new object();
		/// <summary>
		/// Without advice, selection effects are laid over the selected range unless HideSelection
		/// is true. The result becomes the layout's attribute map.
		/// </summary>
		public virtual AttributeMap ProcessAttributeMap(AttributeMap map)
		{
			var advice = base.Events[ProcessAttributeMapAdviceEvent]
				as Responsive.Advice<AttributeMap, AttributeMap>;

			var result = Responsive.Advice.Run(advice, map, m =>
			{
				if (HideSelection) return m;
				// Absolute start and length are used, so a selection dragged backwards is
				// highlighted the same way as a forward one.
				return m.ApplyTextEffects(
					AbsoluteSelectionStart, AbsoluteSelectionLength,
						DefaultSelectionTextEffects | SelectionTextEffects);
			});

			return result;
		}
		public event Responsive.Advice<AttributeMap, AttributeMap>
			ProcessAttributeMapAdvice
		{
			add { Events.AddHandler(ProcessAttributeMapAdviceEvent, value); }
			remove { Events.RemoveHandler(ProcessAttributeMapAdviceEvent, value); }
		}

		//------------------------------
		private static readonly object
			SelectionTextEffectsProperty = new object();
		private static readonly object
			SelectionTextEffectsChangedEvent = new object();
		[DefaultValue(typeof(TextEffects), "Empty")]
		public TextEffects SelectionTextEffects
		{
			get { return GetProperty(SelectionTextEffectsProperty, TextEffects.Empty); }
			set
			{
				if (SetProperty(SelectionTextEffectsProperty, value, TextEffects.Empty))
				{
					// Only a repaint is requested here. The layout's attribute map is rebuilt on
					// the next selection change or edit.
					RequestRepaint();
					OnSelectionTextEffectsChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler SelectionTextEffectsChanged
		{
			add { base.Events.AddHandler(SelectionTextEffectsChangedEvent, value); }
			remove { base.Events.RemoveHandler(SelectionTextEffectsChangedEvent, value); }
		}
		protected virtual void OnSelectionTextEffectsChanged(EventArgs e)
		{
			var handler = base.Events[SelectionTextEffectsChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		//------------------------------
		protected virtual bool HideSelection
		{
			get { return false; }
		}
		private static readonly object
			DefaultSelectionTextEffectsAdviceEvent = new object();
		public TextEffects DefaultSelectionTextEffects
		{
			get
			{
				var advice = base.Events[DefaultSelectionTextEffectsAdviceEvent]
					as Responsive.Advice<XTextView, TextEffects>;
				return Responsive.Advice.Run(advice, this, v => TextEffects.Empty);
			}
		}
		public event Responsive.Advice<XTextView, TextEffects>
			DefaultSelectionTextEffectsAdvice
		{
			add { Events.AddHandler(DefaultSelectionTextEffectsAdviceEvent, value); }
			remove { Events.RemoveHandler(DefaultSelectionTextEffectsAdviceEvent, value); }
		}
		#endregion

		#region Navigation
		//------------------------------
		private static readonly object
			SelectionChangedEvent = new object();
		/// <summary>
		/// _SelectionStart is the anchor and _SelectionEnd is the moving end, where the caret is
		/// drawn. The start may be greater than the end.
		/// </summary>
		private int _SelectionStart;
		/// <summary>
		///  Gets or sets the caret position start.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectionStart
		{
			get { return _SelectionStart; }
			set
			{
				if (_SelectionStart != value)
				{
					if (value < 0)
					{
						value = 0;
					}
					else if (value > Text.Length)
					{
						value = Text.Length;
					}
					// The value is clamped to 0..Text.Length and the end stays fixed. For example,
					// with start 2 and end 7, setting start 5 calls Select(5, 2).
					Select(value, _SelectionEnd - value);
				}
			}
		}

		//------------------------------
		private int _SelectionEnd;
		/// <summary>
		///  Gets or sets the caret position end.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectionEnd
		{
			get { return _SelectionEnd; }
			set
			{
				if (_SelectionEnd != value)
				{
					if (value < 0)
					{
						value = 0;
					}
					else if (value > Text.Length)
					{
						value = Text.Length;
					}
					// The value is clamped the same way and the anchor stays fixed, so the length
					// is the new end minus the current start, and may be negative.
					Select(_SelectionStart, value - _SelectionStart);
				}
			}
		}

		//------------------------------
		private int _NavigationX;

		//------------------------------
		/// <summary>
		///  Gets or sets the length of the selection. (End - Start)
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectionLength
		{
			// Signed: negative when the selection runs backwards. Setting it moves only the end.
			get { return SelectionEnd - SelectionStart; }
			set { SelectionEnd = SelectionStart + value; }
		}

		//------------------------------
		public event EventHandler SelectionChanged
		{
			add { base.Events.AddHandler(SelectionChangedEvent, value); }
			remove { base.Events.RemoveHandler(SelectionChangedEvent, value); }
		}
		protected virtual void OnSelectionChanged(EventArgs e)
		{
			if ((EventHandler)base.Events[SelectionChangedEvent] != null)
				((EventHandler)base.Events[SelectionChangedEvent])(this, e);
		}

		//------------------------------
		public void MoveCaretTo(XCaretFlags location, Point32 navigationPoint)
		{
			// Beginning and End jump to the ends of the text. TopRow and BottomRow simulate a
			// click at the given x on the first or last row. Any other value clicks at the given
			// point.
			if (location == XCaretFlags.Beginning)
			{
				Select(0, 0);
			}
			else if (location == XCaretFlags.End)
			{
				Select(Text.Length, 0);
			}
            else if (location == XCaretFlags.BottomRow)
            {
                // y is clamped into the last row's band, between one font height above the bottom
                // padding edge (plus TextOffset.Y) and that edge. For example, height 100, bottom
                // padding 4, offset y 4 and font height 16 give a y between 84 and 96.
                int height = (int)XTextExtensions.GetFontFace(DefaultFontAttributes | FontAttributes).Metrics.Height;
                Point32 point = new Point32(navigationPoint.X, Math.Min(Math.Max(navigationPoint.Y, Height- TextPadding.Bottom+ TextOffset.Y - height), Height- TextPadding.Bottom));
                // are we going to far vertically
                SimulateMouseDownAt(XMouseButtons.Left, point, 0);
                // The requested x is kept for later vertical moves, replacing the caret centre
                // that Select stored during the simulated click.
                _NavigationX = navigationPoint.X;
            }
            else if (location == XCaretFlags.TopRow)
            {
                int height = (int)XTextExtensions.GetFontFace(DefaultFontAttributes | FontAttributes).Metrics.Height;
                // y is clamped between the top padding and one font height below the top padding
                // plus TextOffset.Y, which is the first row.
                Point32 point = new Point32(navigationPoint.X,Math.Min(Math.Max(navigationPoint.Y, TextPadding.Top), TextPadding.Top+ TextOffset.Y + height));
                // are we going to far vertically
                SimulateMouseDownAt(XMouseButtons.Left, point, 0);
                _NavigationX = navigationPoint.X;
            }
            else
            {
				SimulateMouseDownAt(XMouseButtons.Left, navigationPoint, 0);
			}
		}

		//------------------------------
		/// <summary>
		///  Gets the current navigation point as a point.
		/// </summary>
		public Point32 NavigationPoint { get { return new Point32(_NavigationX, GetCaretRect().CenterY); } }

		//------------------------------
		/// <summary>
		///  Returns current caret status flags.
		/// </summary>
		public XCaretFlags CaretFlags
		{
			get
			{
				XCaretFlags flags = XCaretFlags.None;

				// The flags describe SelectionEnd, where the caret is drawn.
				var end = SelectionEnd;
				if (end == 0) flags |= XCaretFlags.Beginning;
				if (end == Text.Length) flags |= XCaretFlags.End;

				// Empty or single-line text counts as one row, so the caret is on both the top and
				// the bottom row.
				if (StringPublisher.Length == 0 || !MultiLine)
				{
					flags |= XCaretFlags.TopRow | XCaretFlags.BottomRow;
				}
				else
				{
					// The row of the caret's cluster is compared with the row of the cluster at
					// Text.Length, which is the last row.
					var topRow = TextLayout.GetClusterFrames(end, 1).FirstOrDefault().RowIndex;
					var bottomRow = TextLayout.GetClusterFrames(Text.Length, 1).FirstOrDefault().RowIndex;
					if (topRow == 0) flags |= XCaretFlags.TopRow;
					if (topRow == bottomRow) flags |= XCaretFlags.BottomRow;
				}
				return flags;
			}
		}

		//------------------------------
		/// <summary>
		///  Returns the lesser selection start/end value.
		/// </summary>
		[Browsable(false)]
		public int AbsoluteSelectionStart
		{
			get { return Math.Min(SelectionStart, SelectionEnd); }
		}

		//------------------------------
		/// <summary>
		///  Returns the greater selection start/end value.
		/// </summary>
		[Browsable(false)]
		public int AbsoluteSelectionEnd
		{
			get { return Math.Max(SelectionStart, SelectionEnd); }
		}

		//------------------------------
		/// <summary>
		///  Returns the absolute selection length.
		/// </summary>
		[Browsable(false)]
		public int AbsoluteSelectionLength
		{
			get { return Math.Abs(SelectionLength); }
		}

		//------------------------------
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string SelectedText
		{
			get { return StringPublisher.ToString(AbsoluteSelectionStart, AbsoluteSelectionLength); }
			set
			{
				TrySetSelectedText(value, false);
			}
		}
		/// <summary>
		/// During IME composition, the text goes into the composition string at its cursor instead
		/// of into the document. Otherwise it replaces the current selection through TryEditText.
		/// </summary>
		public bool TrySetSelectedText(string selectedText, bool moveCaret)
		{
			if (IsCompositionActive)
			{
				var newSelectionStart = CompositionSelectionStart + selectedText.Length;
				// Inserted at the composition cursor. For example, composition "abcd" with cursor
				// 2 and inserted "X" gives "abXcd", and the cursor moves to 3 if moveCaret is set.
				CompositionString = CompositionString.Substring(0, CompositionSelectionStart) +
					selectedText + CompositionString.Substring(CompositionSelectionStart);
				if (moveCaret)
				{
					CompositionSelectionStart = newSelectionStart;
				}
				return true;
			}
			else
			{
				selectedText = selectedText ?? "";
				StringPublisherEventHandler onTextEdited = null;
				// The caret target is computed from the start of the selection before the edit.
				var newSelectionStart = AbsoluteSelectionStart + selectedText.Length;
				if (moveCaret)
				{
					// The caret goes just after the inserted text; the difference term allows for
					// a filter that changed the insertion. For example, start 5, requested "abc"
					// and filtered "abcde" give 5 + 3 + (5 - 3) = 10.
					onTextEdited = (s, e) =>
						Select(newSelectionStart + (e.Inserted.Length - selectedText.Length), 0);
				}
				return TryEditText(AbsoluteSelectionStart, AbsoluteSelectionEnd, selectedText, onTextEdited);
			}
		}

		//------------------------------
		public virtual bool SelectAll()
		{
			Select(0, Text.Length);
			return true;
		}

		//------------------------------
		public bool SelectLine()
		{
			// Finds the end of the caret's line, then the start of that line, and selects
			// backwards so the caret ends up at the line start.
			int endIndex = TextLayout.MoveCaret(SelectionStart, TextCaretMovement.EndOfLine);
			int startIndex = TextLayout.MoveCaret(endIndex, TextCaretMovement.StartOfLine);
			return Select(endIndex, startIndex - endIndex);
		}

		//------------------------------
		public bool SelectParagraph()
		{
			// Paragraphs are not told apart here; the whole text is selected.
			return SelectAll();
		}

		//------------------------------
		/// <summary>
		///  Changes the caret position and scrolls it into view. You may also
		///  specify 0 for length.
		/// </summary>
		public bool Select(int selectionStart, int length)
		{
			return Select(selectionStart, length, false, false);
		}
		/// <summary>
		///  Changes the caret position and scrolls it into view. You may also
		///  specify 0 for length.
		/// </summary>
		protected bool Select(int selectionStart, int length, bool verticalOnly, bool skipAttributeMapUpdate)
		{
			// Both ends are clamped to 0..Text.Length separately, so a length that runs out of
			// range is cut at the text bounds instead of being rejected. For example, with length
			// 8, Select(6, 5) gives 6 to 8 and Select(3, -5) gives 3 to 0.
			int selectionEnd = Math.Min(Math.Max(selectionStart + length, 0), Text.Length);
			selectionStart = Math.Min(Math.Max(selectionStart, 0), Text.Length);

			if (_SelectionStart != selectionStart || _SelectionEnd != selectionEnd)
			{
				// The old area is measured before the fields change, and both the old and the new
				// areas are repainted so stale highlighting is erased.
				var oldRepaintRect = GetSelectionRepaintRect();

				// Set and repaint.
				_SelectionStart = selectionStart;
				_SelectionEnd = selectionEnd;

				RequestRepaint(oldRepaintRect);
				RequestRepaint(GetSelectionRepaintRect());

				// Save X position unless we're changing X deliberately.
				if (!verticalOnly) _NavigationX = GetCaretRect().CenterX;

				// Restarts the blink only when focused, so the caret shows solid at its new
				// position.
				ResetBlinkTimerIfFocused();
				// TrySetText skips this while shrinking the selection, because the text change
				// rebuilds the map afterwards.
				if (!skipAttributeMapUpdate)
					UpdateTextLayoutAttributeMap();
				OnSelectionChanged(EventArgs.Empty);
				return true;
			}
			else
			{
				// Save X position unless we're changing X deliberately.
				if (!verticalOnly) _NavigationX = GetCaretRect().CenterX;
			}
			// False when nothing changed; _NavigationX is still refreshed in that case unless
			// verticalOnly is set.
			return false;
		}

		//------------------------------
		public virtual Region32 GetSelectionRegion()
		{
			var region = new Region32();
			// Cluster frames of the selected range are merged into runs, and each run's rectangle
			// is added to the region after being shifted into view coordinates.
			var runs = TextLayout.GetClusterFrames(
				AbsoluteSelectionStart, AbsoluteSelectionLength).MergeRuns();
			foreach (var frame in runs)
			{
				region.Or(frame.Bounds.ToRect32().OffsetCopy(TextOffset));
			}
			return region;
		}

		//------------------------------
		protected virtual Rect32 GetSelectionRepaintRect()
		{
			var rect = GetSelectionRegion().GetBounds();
			// Widened by one caret width so that a caret drawn at the edge of the selection falls
			// inside the repaint.
			rect.Width += XPlatform.Current.CaretWidth;
			return rect;
		}

		//------------------------------
		protected override void OnMouseDoubleClick(XMouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			// A left double-click selects the word under the pointer and records its range as the
			// anchor for word-by-word drag selection in OnMouseMove.
			if (!e.Handled && e.Button == XMouseButtons.Left &&
				Selectable && IsDragSelectableAtPoint(e.LocalLocation))
			{
				int selectionStart, selectionEnd;
				GetWordAtPoint(e.LocalLocation, out selectionStart, out selectionEnd);
				DoubleClickSelectionStart = selectionStart;
				DoubleClickSelectionEnd = selectionEnd;
				Select(DoubleClickSelectionStart, DoubleClickSelectionEnd - DoubleClickSelectionStart);
			}
		}
		/// <summary>
		/// -1 means there is no double-click word anchor. OnMouseUp sets both back to -1 after a
		/// left click.
		/// </summary>
		private int DoubleClickSelectionStart = -1;
		private int DoubleClickSelectionEnd = -1;
		protected override void OnMouseMove(XMouseEventArgs e)
		{
			base.OnMouseMove(e);
			// Dragging extends the selection only while the left button is held and this view has
			// captured the mouse.
			if (!e.Handled && XWindow.PressedMouseButtons == XMouseButtons.Left &&
				IsMouseCaptured && IsDragSelectableAtPoint(e.LocalLocation))
			{
				ResetBlinkTimerIfFocused();

				// Calculate new selection end.
				if (DoubleClickSelectionStart == -1)
				{
					// Plain drag: the anchor stays put and only the moving end follows the
					// pointer.
					SelectionEnd = GetClosestIndexAtPoint(e.LocalLocation);
				}
				else
				{
					// Calculate new selection based on word boundaries.
					int selectionStart, selectionEnd;
					GetWordAtPoint(e.LocalLocation, out selectionStart, out selectionEnd);
					// Dragging before the anchored word selects backwards from that word's end to
					// the start of the word under the pointer; otherwise it selects forwards from
					// the anchored word's start to the end of the hovered word. For example,
					// anchor word 10..15 and pointer word 2..6 give start 15 and end 2.
					if (selectionStart < DoubleClickSelectionStart)
					{
						Select(DoubleClickSelectionEnd, -(DoubleClickSelectionEnd - selectionStart));
					}
					else
					{
						Select(DoubleClickSelectionStart, selectionEnd - DoubleClickSelectionStart);
					}
				}
			}
		}
		protected override void OnMouseDown(XMouseEventArgs e)
		{
			base.OnMouseDown(e);

			if (!e.Handled && IsSelectableAtPoint(e.LocalLocation))
			{
				if (e.Button == XMouseButtons.Left || e.Button == XMouseButtons.Right)
				{
					// Clicks on child views are left to those children.
					if (GetChildAtPoint(e.LocalLocation) == null)
					{
						SimulateMouseDownAt(e.Button, e.LocalLocation, e.KeyModifiers);
						if (ShouldFocusOnMouseDown(e)) Focus();
					}
				}
			}
		}

		//------------------------------
		/// <summary>
		/// Simulates a mouse down event at a given point.
		/// </summary>
		public virtual void SimulateMouseDownAt(XMouseButtons button,
			Point32 localLocation, KeyModifiers modifiers)
		{
			if (IsSelectableAtPoint(localLocation))
			{
				// Left mouse down starts a drag and removes selection. Right mouse down
				// checks for existing selection and keeps it intact if within it.
				// If there is no caret owner, simulate mouse down anyway to allow selections.
				if (button.IsLeftClick(modifiers) || !GetSelectionRegion().Contains(localLocation))
				{
					// The click collapses the selection onto the nearest character boundary;
					// GetClosestIndexAtPoint never returns -1.
					Select(GetClosestIndexAtPoint(localLocation), 0);
				}
				ResetBlinkTimerIfFocused();
				RequestRepaint();
			}
		}

		//------------------------------
		protected override void OnMouseUp(XMouseEventArgs e)
		{
			if (e.IsLeftClick())
			{
				// Ends any word-by-word drag started by a double-click.
				DoubleClickSelectionStart = DoubleClickSelectionEnd = -1;
			}
			base.OnMouseUp(e);
		}

		//------------------------------
		/// <summary>
		///  Returns the character index at a given point, or -1 if the point is out of range.
		/// </summary>
		public virtual int GetIndexAtPoint(Point32 point)
		{
			// The point is shifted back by TextOffset into layout coordinates; any hit outside
			// 0..Length is reported as -1.
			var hit = TextLayout.CharIndexAtPoint(point - TextOffset, true);
			if (hit < 0 || hit > StringPublisher.Length) return -1;
			return hit;
		}
		/// <summary>
		///  Returns the character index at a given point.
		/// </summary>
		public virtual int GetClosestIndexAtPoint(Point32 point)
		{
			// The same hit test called with false; the result is clamped into 0..Length instead of
			// becoming -1, so it can be used directly as a caret index.
			return Math.Min(Math.Max(TextLayout.CharIndexAtPoint(point - TextOffset, false), 0), StringPublisher.Length);
		}

		//------------------------------
		protected void GetWordAtPoint(Point32 localPoint,
			out int selectionStart, out int selectionEnd)
		{
			// Word bounds come from character classes: a run of letters or digits is a word, and
			// any other run, such as spaces or punctuation, is a separate run.
			var index = GetClosestIndexAtPoint(localPoint);

			if (index == 0)
			{
				selectionStart = 0;
				selectionEnd = FindLastCharOfCurrentWord(0, false);
			}
			else if (index == Text.Length)
			{
				// Constrain selection to the last character when we're at the end index.
				selectionStart = FindFirstCharOfPreviousWord(Text.Length);
				selectionEnd = Text.Length;
			}
			else
			{
				// Passing index + 1 makes the backward scan begin at the clicked character itself.
				// For example, in "hello world" a click at index 7 scans back to 6 and forward to
				// 11, selecting "world".
				selectionStart = FindFirstCharOfPreviousWord(index + 1);
				selectionEnd = FindLastCharOfCurrentWord(index, false);
			}
		}
		//------------------------------
		/// <summary>
		///  Scans forward to find the first letter of the next word.
		/// </summary>
		public int FindFirstCharOfNextWord(int charIndex)
		{
			// The same forward scan as FindLastCharOfCurrentWord, then whitespace after the run is
			// skipped as well.
			return FindLastCharOfCurrentWord(charIndex, true);
		}
		//------------------------------
		/// <summary>
		///  Scans forward to find the end of the current word.
		/// </summary>
		public int FindLastCharOfCurrentWord(int charIndex, bool skipWhitespace)
		{
			// The end index returns itself; any other out-of-range index throws.
			if (charIndex == Text.Length)
				return Text.Length;
			if (charIndex < 0 || charIndex > Text.Length)
				throw new ArgumentOutOfRangeException("charIndex");

			// The class of the starting character decides what the current run is, and the scan
			// stops at the first character of the other class. For example, in "ab, cd", starting
			// at 0 stops at 2 (','), and starting at 2 stops at 4 ('c'), because ',' and ' ' are
			// both non-word.
			bool wordChar = char.IsLetterOrDigit(Text, charIndex);

			int output = Text.Length;
			for (int i = charIndex + 1; i < Text.Length; ++i)
			{
				if (char.IsLetterOrDigit(Text, i) != wordChar)
				{
					output = i;
					break;
				}
			}

			if (skipWhitespace)
			{
				// With skipWhitespace set, the result moves past whitespace to the first character
				// of the following run.
				for (; (output < Text.Length && char.IsWhiteSpace(Text, output)); ++output) ;
			}
			return output;
		}
		//------------------------------
		public int FindFirstCharOfCurrentWord(int charIndex)
		{
			// If character at index - 1 is a space, assume we're already at the
			// start of the current word.
			if (charIndex > 0 && Text[charIndex - 1] == ' ') return charIndex;

			return FindFirstCharOfPreviousWord(charIndex);
		}
		//------------------------------
		/// <summary>
		///  Scans backward to find the closest letter of the previous word.
		/// </summary>
		public int FindFirstCharOfPreviousWord(int charIndex)
		{
			if (charIndex == 0) return 0;
			if (charIndex < 0 || charIndex > Text.Length)
				throw new ArgumentOutOfRangeException("charIndex");

			// The scan starts one character before charIndex, after skipping whitespace backwards.
			charIndex--;

			// Cancel out any preceeding white space.
			for (; charIndex > 0 && char.IsWhiteSpace(Text, charIndex); charIndex--) ;

			// Test for word getting condition.
			bool wordChar = char.IsLetterOrDigit(Text, charIndex);

			// Move backwards until we're at the start of the previous word.
			int start = 0;
			// Walks back while the previous character has the same class, stopping at the boundary
			// or at 0. For example, "foo  bar" from 5 skips the spaces at 4 and 3, lands on 'o' at
			// 2 and returns 0.
			for (int i = charIndex; i > 0; --i)
			{
				if (char.IsLetterOrDigit(Text, i - 1) != wordChar)
				{
					start = i;
					break;
				}
			}

			return start;
		}
		#endregion

		#region Editing Commands
		//------------------------------
		private static readonly Skybound.Responsive.KeyValueComponent.Flag
			UndoDisabledFlag = Skybound.Responsive.KeyValueComponent.Flag.Create(typeof(XTextView));
		public bool UndoDisabled
		{
			get { return GetFlag(UndoDisabledFlag); }
			set
			{
				if (GetFlag(UndoDisabledFlag) != value)
				{
					SetFlag(UndoDisabledFlag, value);
				}
			}
		}

		//------------------------------
		private struct UndoState
		{
			/// <summary>
			/// Only one snapshot is kept: the state from before the last filtered edit.
			/// </summary>
			public int SelectionStart;
			public int SelectionEnd;
			public string Text;
		}
		/// <summary>
		/// Text is null until the first filtered edit, and Undo declines to act until then.
		/// </summary>
		private UndoState CurrentUndoState;

		//------------------------------
		protected void SaveUndoState()
		{
			CurrentUndoState = new UndoState()
			{
				SelectionStart = this.SelectionStart,
				SelectionEnd = this.SelectionEnd,
				Text = this.Text
			};
		}

		//------------------------------
		public virtual bool CanUndo()
		{
			// Only editable, non-read-only views outside IME composition with undo enabled
			// qualify; whether a snapshot exists is checked in Undo.
			return Editable && !ReadOnly && !IsCompositionActive &&
				!UndoDisabled;
		}
		public virtual bool Undo()
		{
			if (CanUndo())
			{
				// Perform the undo and replay state from previous edit.
				var restore = this.CurrentUndoState;
				if (restore.Text == null) return false;
				// The whole text is replaced with the snapshot through the filtered edit path,
				// which saves the current state as the next restore point. A filter that cancels
				// leaves both the text and the snapshot unchanged.
				return TryEditText(0, Text.Length, restore.Text, (s, e) =>
				{
					// Restore selection.
					Select(restore.SelectionStart,
						restore.SelectionEnd - restore.SelectionStart);
				});
			}
			return false;
		}

		//------------------------------
		public virtual bool CanRedo()
		{
			return Editable && !ReadOnly && !IsCompositionActive &&
				!UndoDisabled;
		}
		public virtual bool Redo()
		{
			if (CanRedo())
			{
				// Redo reuses Undo. Each undo saves the state it replaces, so a second call brings
				// back the text from before the undo.
				return Undo();
			}
			return false;
		}
		//------------------------------
		public virtual bool CanCut()
		{
			return Editable && !ReadOnly && !IsCompositionActive && SelectedText.Length > 0;
		}
		public virtual bool Cut()
		{
			if (CanCut())
			{
				var text = SelectedText;
				// The clipboard is written only after the deletion succeeds, so a filter that
				// cancels leaves the clipboard unchanged.
				if (DeleteSelection())
				{
					XPlatform.Current.ClipboardText = text;
					return true;
				}
			}
			return false;
		}

		//------------------------------
		public virtual bool CanCopy()
		{
			return !IsCompositionActive && SelectedText.Length > 0;
		}
		public virtual bool Copy()
		{
			if (CanCopy())
			{
				XPlatform.Current.ClipboardText = SelectedText;
				return true;
			}
			return false;
		}

		//------------------------------
		public virtual bool CanPaste()
		{
			return Editable && !ReadOnly && !IsCompositionActive &&
				!string.IsNullOrEmpty(XPlatform.Current.ClipboardText);
		}
		public virtual bool Paste()
		{
			// The pasted text replaces the selection and the caret moves to just after it.
			return CanPaste() && TrySetSelectedText(XPlatform.Current.ClipboardText, true);
		}

		//------------------------------
		public bool CanDeleteBackward()
		{
			// A backward delete needs either a selection or a caret after position 0.
			return Editable && !ReadOnly && (SelectionStart > 0 || AbsoluteSelectionLength > 0);
		}
		public bool DeleteBackward()
		{
			if (CanDeleteBackward())
			{
				if (IsCompositionActive)
				{
					// During composition, the composition cursor steps back one place and the
					// character now after it is deleted.
					CompositionSelectionStart--;
					return DeleteForward();
				}
				else if (AbsoluteSelectionLength > 0)
				{
					return TrySetSelectedText(null, true);
				}

				// The layout's leftward caret movement decides how far back the deletion reaches;
				// the callback then puts the caret at the deletion start.
				int startAt = TextLayout.MoveCaret(SelectionStart, TextCaretMovement.Left);
				return TryEditText(startAt, SelectionStart, "", (a, e) =>
				{
					Select(startAt, 0);
				});
			}
			return false;
		}

		//------------------------------
		public virtual bool CanDeleteForward()
		{
			return Editable && !ReadOnly && (SelectionEnd < Text.Length || AbsoluteSelectionLength > 0);
		}
		public virtual bool DeleteForward()
		{
			if (CanDeleteForward())
			{
				if (IsCompositionActive)
				{
					if (CompositionSelectionStart < CompositionString.Length)
					{
						// Removes the one character after the composition cursor.
						CompositionString =
							CompositionString.Substring(0, CompositionSelectionStart) +
							CompositionString.Substring(CompositionSelectionStart + 1);
					}
				}
				else
				{
					if (AbsoluteSelectionLength > 0)
					{
						return TrySetSelectedText(null, true);
					}
					// Deletes from the caret to the layout's next caret position on the right;
					// TrySetText puts the two ends in order.
					return TryEditText(SelectionStart,
						TextLayout.MoveCaret(SelectionStart, TextCaretMovement.Right), null, null);
				}
			}
			return false;
		}
		public virtual bool CanDeleteWordForward()
		{
			return !ReadOnly && !IsCompositionActive && CanDeleteForward();
		}
		public virtual bool DeleteWordForward()
		{
			// Deletes from the lesser end of the selection to the end of the run that starts at
			// its greater end.
			return CanDeleteWordForward() && TryEditText(
				AbsoluteSelectionStart, FindLastCharOfCurrentWord(AbsoluteSelectionEnd, false), null, null);
		}
		public virtual bool CanDeleteWordBackward()
		{
			return !ReadOnly && !IsCompositionActive && CanDeleteBackward();
		}
		public virtual bool DeleteWordBackward()
		{
			if (CanDeleteWordBackward())
			{
				// The deletion reaches back to the start of the word before the selection, and the
				// callback puts the caret there.
				int firstChar = FindFirstCharOfPreviousWord(AbsoluteSelectionStart);
				return TryEditText(firstChar, AbsoluteSelectionEnd, null,
					(a, e) => Select(firstChar, 0));
			}
			return false;
		}

		//------------------------------
		public virtual bool CanDeleteSelection()
		{
			return !ReadOnly && !IsCompositionActive && AbsoluteSelectionLength > 0;
		}
		public virtual bool DeleteSelection()
		{
			return TrySetSelectedText(null, true);
		}
		#endregion

		#region Context Menu

		//------------------------------
		/// <summary>
		///  Returns the rectangle which the context menu will avoid overlapping, or
		///  null to indicate all content should be avoided.
		/// </summary>
		public override Rect32 GetContextMenuNonOverlap(Point32? mouseLocation)
		{
			// A menu opened without a mouse location avoids the caret in an editable view; a menu
			// opened by mouse avoids only the click point.
			if (mouseLocation == null)
			{
				if (!Editable)
				{
					return base.GetContextMenuNonOverlap(mouseLocation);
				}
				return Translate(XTranslation.LocalToWindow, GetCaretRect());
			}
			return new Rect32(mouseLocation.GetValueOrDefault(), Size32.Empty);
		}

		//------------------------------
		private static XContextMenu _ContextMenuDefault;
		protected override XContextMenu GetContextMenuDefault()
		{
            // One menu is created lazily, shared by every text view, and rebinds itself to
            // whichever view becomes its parent.
            if (Selectable)
                return _ContextMenuDefault ?? (_ContextMenuDefault = CreateContextMenuDefault());
            return null;
		}
		private static XContextMenu CreateContextMenuDefault()
		{
			var defaultMenu = new XContextMenu()
			{
				MenuItems =
				{
					new XMenuItem() { CommandName = "Cut", Text = "Cu&t", },
					new XMenuItem() { CommandName = "Copy", Text = "&Copy" },
					new XMenuItem() { CommandName = "Paste", Text = "&Paste" },
					new XMenuItem() { CommandName = "DeleteForward", Text = "&Delete" },
					new XMenuItem() { IsSeparator = true },
					new XMenuItem() { CommandName = "SelectAll", Text = "Select &All" },
				},
			};
			// When the menu's parent changes, each item routes its command to that view. Cut,
			// Paste and Delete are hidden unless the parent is an editable text view or reports an
			// enabled Cut command.
			defaultMenu.ParentViewChanged += (a, b) =>
			{
				foreach (var item in defaultMenu.MenuItems)
				{
					item.CommandResponder = defaultMenu.ParentView;

					bool containerEditable = ((defaultMenu.ParentView as XTextView).IfNotNull(v => v.Editable)
						|| Command.QueryCommand(defaultMenu.ParentView, "Cut").IfNotNull(cmd => cmd.IsEnabled));

					if (item.CommandName == "Cut" || item.CommandName == "Paste" || item.CommandName == "DeleteForward")
					{
						item.Hidden = !containerEditable;
					}
				}
			};
			return defaultMenu;
		}
		#endregion

		#region IME Composition System
		//------------------------------
		public void BeginComposition()
		{
			// Starting a composition resets its cursor; the composition text stays apart from the
			// document until EndComposition.
			if (!IsCompositionActive)
			{
				this._IsCompositionActive = true;
				CompositionSelectionStart = 0;
			}
		}
		public void EndComposition(bool accept)
		{
			if (IsCompositionActive)
			{
				// The composition is captured and the state cleared before inserting, so
				// TrySetSelectedText takes the normal edit path instead of the composition path.
				var composition = CompositionString;
				_IsCompositionActive = false;
				CompositionString = null;
				CompositionSelectionStart = 0;
				if (accept)
				{
					TrySetSelectedText(composition, true);
				}
			}
		}

		//------------------------------
		private bool _IsCompositionActive;
		[Browsable(false)]
		public bool IsCompositionActive
		{
			get { return _IsCompositionActive; }
			private set { _IsCompositionActive = value; }
		}
		//------------------------------
		private string _CompositionString;
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string CompositionString
		{
			// Never returns null; an unset composition reads as empty.
			get { return _CompositionString ?? ""; }
			set
			{
				if (_CompositionString != value)
				{
					_CompositionString = value;
					RequestRepaint();
					// Setting the string to empty ends the composition without inserting anything.
					// EndComposition then sets it to null, which calls EndComposition again, and
					// that call returns at once because the active flag is already cleared.
					if (CompositionString == "")
					{
						EndComposition(false);
					}
				}
			}
		}

		//------------------------------
		private static readonly object
			CompositionTextEffectsProperty = new object();
		private static readonly object
			CompositionTextEffectsChangedEvent = new object();
		public TextEffects CompositionTextEffects
		{
			get { return GetProperty(CompositionTextEffectsProperty, TextEffects.Empty); }
			set
			{
				if (SetProperty(CompositionTextEffectsProperty, value, TextEffects.Empty))
				{
					RequestRepaint();
					OnCompositionTextEffectsChanged(EventArgs.Empty);
				}
			}
		}
		public event EventHandler CompositionTextEffectsChanged
		{
			add { base.Events.AddHandler(CompositionTextEffectsChangedEvent, value); }
			remove { base.Events.RemoveHandler(CompositionTextEffectsChangedEvent, value); }
		}
		protected virtual void OnCompositionTextEffectsChanged(EventArgs e)
		{
			var handler = base.Events[CompositionTextEffectsChangedEvent] as EventHandler;
			if (handler != null) handler(this, e);
		}

		//------------------------------
		private int _CompositionSelectionStart;
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int CompositionSelectionStart
		{
			get { return _CompositionSelectionStart; }
			set
			{
				// No punishment zone. Just constrain value for now.
				value = Math.Min(Math.Max(value, 0), CompositionString.Length);
				_CompositionSelectionStart = value;
			}
		}
		#endregion

		#region Event Responders
		//------------------------------
		protected override void OnKeyDown(XKeyEventArgs e)
		{
			if (!e.Handled)
			{
				// The caret is repainted before the base handling and again after it, so the old
				// position is erased and the new one drawn.
				if (Editable)
				{
					// Clear old caret position.
					RequestRepaintCaret();
				}

				base.OnKeyDown(e);

				// Only handled keys in a focused, editable view restart the blink and redraw the
				// caret.
				if (e.Handled && Editable && IsFocused)
				{
					// Make sure caret is visible.
					ResetBlinkTimerIfFocused();
					RequestRepaintCaret();
				}
			}
		}
		//------------------------------
		public override bool CanInsertNewline()
		{
			return base.CanInsertNewline() || (!ReadOnly && MultiLine);
		}
		public override bool InsertNewline()
		{
			if (!ReadOnly && MultiLine)
			{
				// Inserts CR LF as one edit and moves the caret after it.
				TrySetSelectedText("\r\n", true);
				return true;
			}
			return base.InsertNewline();
		}
		//------------------------------
		public virtual bool MoveLeft()
		{
			// With a selection, the caret collapses onto SelectionEnd without moving further.
			if (AbsoluteSelectionLength > 0)
			{
				Select(SelectionEnd, 0);
			}
			else
			{
				Select(TextLayout.MoveCaret(SelectionStart,
					TextCaretMovement.Left), 0);
			}
			return true;
		}
		public virtual bool MoveLeftAndModifySelection()
		{
			// Keeps the anchor and moves only the caret end by one layout step.
			Select(SelectionStart,
				TextLayout.MoveCaret(SelectionEnd, TextCaretMovement.Left) -
				SelectionStart);
			return true;
		}
		public virtual bool MoveWordLeft()
		{
			Select(FindFirstCharOfPreviousWord(SelectionStart), 0);
			return true;
		}
		public virtual bool MoveWordLeftAndModifySelection()
		{
			// Setting SelectionEnd keeps the anchor in place.
			SelectionEnd = FindFirstCharOfPreviousWord(SelectionEnd);
			return true;
		}
		public virtual bool MoveRight()
		{
			if (AbsoluteSelectionLength > 0)
			{
				Select(SelectionEnd, 0);
			}
			else
			{
				Select(TextLayout.MoveCaret(SelectionStart,
					TextCaretMovement.Right), 0);
			}
			return true;
		}
		public virtual bool MoveRightAndModifySelection()
		{
			Select(SelectionStart,
				TextLayout.MoveCaret(SelectionEnd, TextCaretMovement.Right) -
				SelectionStart);
			return true;
		}
		public virtual bool MoveWordRight()
		{
			Select(FindFirstCharOfNextWord(SelectionStart), 0);
			return true;
		}
		public virtual bool MoveWordRightAndModifySelection()
		{
			SelectionEnd = FindLastCharOfCurrentWord(SelectionEnd, false);
			return true;
		}
		public virtual bool CanMoveUp()
		{
			// Moving up is possible unless the caret is already on the first row.
			return (CaretFlags & XCaretFlags.TopRow) != XCaretFlags.TopRow;
		}
		public virtual bool MoveUp()
		{
			if (!MultiLine || Text.Length == 0) return false;
			// The navigation x is saved before Select replaces it with the new caret's centre,
			// then put back, so repeated vertical moves through short lines keep the original
			// column.
			int navX = NavigationPoint.X;
			Select(MoveCaretVisually(NavigationPoint, Direction.Up), 0);
			_NavigationX = navX;
			return true;
		}
		public virtual bool CanMoveUpAndModifySelection()
		{
			return CanMoveUp();
		}
		public virtual bool MoveUpAndModifySelection()
		{
			if (!MultiLine || Text.Length == 0) return false;
			int navX = NavigationPoint.X;
			Select(SelectionStart,
				MoveCaretVisually(NavigationPoint, Direction.Up) - SelectionStart);
			_NavigationX = navX;
			return true;
		}
		public virtual bool CanMoveDown()
		{
			return (CaretFlags & XCaretFlags.BottomRow) != XCaretFlags.BottomRow;
		}
		public virtual bool MoveDown()
		{
			if (!MultiLine || Text.Length == 0) return false;
			int navX = NavigationPoint.X;
			Select(MoveCaretVisually(NavigationPoint, Direction.Down), 0);
			_NavigationX = navX;
			return true;
		}
		public virtual bool CanMoveDownAndModifySelection()
		{
			return CanMoveDown();
		}
		public virtual bool MoveDownAndModifySelection()
		{
			if (!MultiLine || Text.Length == 0) return false;
			int navX = NavigationPoint.X;
			Select(SelectionStart,
				MoveCaretVisually(NavigationPoint, Direction.Down) - SelectionStart);
			_NavigationX = navX;
			return true;
		}
		public virtual bool MoveToBeginningOfDocument()
		{
			Select(0, 0);
			return true;
		}
		public virtual bool MoveToBeginningOfLine()
		{
			Select(TextLayout.MoveCaret(SelectionEnd, TextCaretMovement.StartOfLine), 0);
			return true;
		}
		public virtual bool MoveToBeginningOfParagraph()
		{
			return Select(TextLayout.MoveCaret(SelectionEnd, TextCaretMovement.StartOfParagraph), 0);
		}
		public virtual bool MoveToBeginningOfDocumentAndModifySelection()
		{
			// A length of -SelectionStart moves the caret end to 0 and keeps the anchor.
			Select(SelectionStart, -SelectionStart);
			return true;
		}
		public virtual bool MoveToBeginningOfLineAndModifySelection()
		{
			int linePosition = TextLayout.MoveCaret(SelectionEnd, TextCaretMovement.StartOfLine);
			Select(SelectionStart, linePosition - SelectionStart);
			return true;
		}
		public virtual bool MoveToBeginningOfParagraphAndModifySelection()
		{
			// Extending by paragraph goes to the start of the document, matching SelectParagraph,
			// which selects everything.
			return MoveToBeginningOfDocumentAndModifySelection();
		}
		public virtual bool MoveToEndOfDocument()
		{
			Select(Text.Length, 0);
			return true;
		}
		public virtual bool MoveToEndOfLine()
		{
			Select(TextLayout.MoveCaret(SelectionEnd, TextCaretMovement.EndOfLine), 0);
			return true;
		}
		public virtual bool MoveToEndOfParagraph()
		{
			return Select(TextLayout.MoveCaret(SelectionEnd, TextCaretMovement.EndOfParagraph), 0);
		}
		public virtual bool MoveToEndOfDocumentAndModifySelection()
		{
			Select(SelectionStart, (Text.Length - SelectionStart));
			return true;
		}
		public virtual bool MoveToEndOfLineAndModifySelection()
		{
			int linePosition = TextLayout.MoveCaret(SelectionEnd, TextCaretMovement.EndOfLine);
			Select(SelectionStart, linePosition - SelectionStart);
			return true;
		}
		public virtual bool MoveToEndOfParagraphAndModifySelection()
		{
			return MoveToEndOfDocumentAndModifySelection();
		}
		protected virtual bool Beep()
		{
			SystemSounds.Beep.Play();
			return true;
		}

		//------------------------------
		protected virtual int MoveCaretVisually(Point32 selectionPoint, Direction direction)
		{
			// Finds the caret's cluster and targets the row above or below it. It then picks the
			// cluster in that row under selX, choosing that cluster's start or the next cluster's
			// start depending on which edge is nearer.
			var clusters = TextLayout.GetClusterFrames();
			int start = SelectionEnd;
			bool down = direction == Direction.Down;

			// Account for offset.
			selectionPoint = selectionPoint - TextLayoutOffset;

			// Validate position.
			int selX = selectionPoint.X;
			start = Math.Max(Math.Min(start, Text.Length), 0);
			// If the caret has no cluster frame (negative index), the caret stays where it is.
			int index = TextLayout.GetClusterFrameIndex(start);
			if (index >= 0)
			{
				int row = clusters[index].RowIndex + (down ? 1 : -1);

				// Moving past the first or the last row returns SelectionEnd unchanged.
				int maxRow = clusters[clusters.Count - 1].RowIndex;
				if ((down && row <= maxRow) || (!down && row >= 0))
				{
					// Scan for first frame in target row.
					int rowStart = clusters.FindIndex(f => f.RowIndex == row);
					if (rowStart >= 0)
					{
						// Scan for last frame in target row.
						int rowEnd = clusters.FindIndex(rowStart, f => f.RowIndex != row);
						// FindIndex finds the first frame after the row; the frame before it is
						// the row's last frame, or the last frame overall if the row runs to the
						// end.
						rowEnd = rowEnd < 0 ? clusters.Count - 1 : rowEnd - 1;

						// We now have the character indexes we want to evaluate.
						int rowCount = (rowEnd - rowStart + 1);

						// Check if cursor is above a cluster in the row.
						int idx = clusters.FindIndex(rowStart, rowCount, f => f.Bounds.Left <= selX && f.Bounds.Right >= selX);
						if (idx >= 0)
						{
							// Check if we're closer to the beginning or ending.
							double startValue = selX - clusters[idx].Bounds.Left;
							double endValue = clusters[idx].Bounds.Right - selX;

							bool lastFrame = idx == clusters.Count - 1;

							// The next cluster's start is chosen when selX is at or past the
							// middle, unless that cluster lies on another row, which would move
							// the caret off the target row. For example, frame 20..30 with selX 27
							// gives 7 versus 3, so the next cluster's index is returned.
							if (startValue < endValue || (!lastFrame && clusters[idx + 1].RowIndex != row))
							{
								return clusters[idx].CharIndex;
							}
							else
							{
								// Past the final cluster, the caret goes to Text.Length.
								return lastFrame ? Text.Length : clusters[idx + 1].CharIndex;
							}
						}
						else
						{
							// selX lies outside every frame of the row. Right of the row's
							// rightmost edge goes to the row's end; anywhere else goes to the
							// row's start.
							double max = (from f in clusters.Skip(rowStart).Take(rowCount)
										  select Math.Max(f.Bounds.Left, f.Bounds.Right)).Max();

							// Check if we should select the last frame or the first frame in the row.
							if (selX > max)
							{
								// On the last row this is Text.Length; on any other row it is the
								// start of that row's last cluster.
								return rowEnd == clusters.Count - 1 ? Text.Length : clusters[rowEnd].CharIndex;
							}
							else
							{
								return clusters[rowStart].CharIndex;
							}
						}
					}
				}
			}
			return SelectionEnd;
		}
		#endregion

		#region Event Handling
		//------------------------------
		protected override void OnTextInput(XTextInputEventArgs e)
		{
			base.OnTextInput(e);
			if (!e.Handled)
			{
				// A read-only view beeps and consumes the input.
				if (ReadOnly)
				{
					Beep();
				}
				else
				{
					// Typed text replaces the selection and moves the caret after it.
					TrySetSelectedText(e.Text, true);

					// Extend blink timer to account for typing.
					ResetBlinkTimerIfFocused();

					// Move caret before repaint.
					RequestRepaintCaret();

					// Top level brute force repaint to ensure operation.
					if (Window != null)
						Window.NativeWindow.RepaintNow();
				}
				// Marked handled in both cases, so callers see the input as consumed.
				e.Handled = true;
			}
		}
		#endregion

		#region Appearance
		//------------------------------
		private static readonly object
			TextPaddingProperty = new object();
		private static readonly object
			TextPaddingAdviceEvent = new object();
		public Padding32 TextPadding
		{
			get
			{
				// Advice may adjust the stored padding, so UpdateTextLayoutSize runs when advice
				// is added or removed, because the effective value can change.
				return Responsive.Advice.Run(Events[TextPaddingAdviceEvent] as Responsive.Advice<XTextView, Padding32>,
					this, v => v.GetProperty(TextPaddingProperty, Padding32.Empty));
			}
			set
			{
				if (SetProperty(TextPaddingProperty, value, Padding32.Empty))
				{
					RequestRepaint();
					InvalidatePosition();
					// A padding change repaints, invalidates the position and resizes the layout
					// to the new padded area.
					UpdateTextLayoutSize();
				}
			}
		}
		public event Responsive.Advice<XTextView, Padding32>
			TextPaddingAdvice
		{
			add
			{
				Events.AddHandler(TextPaddingAdviceEvent, value);
				UpdateTextLayoutSize();
			}
			remove
			{
				Events.RemoveHandler(TextPaddingAdviceEvent, value);
				UpdateTextLayoutSize();
			}
		}

		//------------------------------
		private static readonly object
			ImageProperty = new object();
		public IXImage Image
		{
			get { return GetProperty(ImageProperty, (IXImage)null); }
			set
			{
				if (SetProperty(ImageProperty, value, (IXImage)null))
				{
					// The image's width widens the padding on its side in GetCompressedSize, so
					// the position is invalidated.
					InvalidatePosition();
				}
			}
		}
		//------------------------------
		private static readonly object
			ImageTextMarginProperty = new object();
		public Padding32 ImageTextMargin
		{
			get { return GetProperty(ImageTextMarginProperty, Padding32.Empty); }
			set
			{
				if (SetProperty(ImageTextMarginProperty, value, Padding32.Empty))
				{
					InvalidatePosition();
				}
			}
		}
		//------------------------------
		private static readonly object
			ImageAlignmentProperty = new object();
		public XLeftRightAlignment ImageAlignment
		{
			get { return GetProperty(ImageAlignmentProperty, XLeftRightAlignment.Left); }
			set
			{
				if (SetProperty(ImageAlignmentProperty, value, XLeftRightAlignment.Left))
				{
					RequestRepaint();
				}
			}
		}

		//------------------------------
		public virtual Point32 TextOffset
		{
			// TextLayoutOffset is set in GetCompressedSize from the padding and the space taken by
			// the image, so it stays at its default until the first layout pass.
			get { return TextLayoutOffset; }
		}
		protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
		{
			base.OnOffsetBoundsChanged(e);
			// Only a size change matters here. Centred, right-aligned or wrapped text moves when
			// the width changes, so the whole view is repainted, and the layout size follows the
			// new bounds.
			if (e.OldBounds.Size != Size)
			{
				if (ParagraphAlignment != TextAlignment.Left ||
					Overflow == XTextOverflow.WordWrap)
				{
					RequestRepaint();
				}
				UpdateTextLayoutSize();
			}
		}
		#endregion

		#region Layout
		//------------------------------
		protected override bool UseTwoPassLayout
		{
			// Wrapping text that grows in height needs the available width before it can report a
			// height, so it uses two layout passes.
			get { return Overflow == XTextOverflow.WordWrap && (Expansion & XTextExpansion.Height) == XTextExpansion.Height; }
		}
		private Point32 TextLayoutOffset;
		public override Size32 GetCompressedSize(Responsive.Layout.ILayoutSizeInput input)
		{
			// Starts from Padding32.Max of the layout and text padding, then widens the image's
			// side by the image width plus the margin facing the text. For example, left padding
			// 4, a 16-wide left image and right margin 3 give left padding 23.
			var padding = Padding32.Max(LayoutPadding, TextPadding);
			int imageHeight = 0;
			if (Image != null)
			{
				imageHeight = Image.Size.Height;
				switch (ImageAlignment)
				{
					case XLeftRightAlignment.Left:
						padding.Left += Image.Size.Width + ImageTextMargin.Right;
						break;
					default:
						padding.Right += Image.Size.Width + ImageTextMargin.Left;
						break;
				}
			}
			// The final padding also decides where text is drawn, so TextOffset follows it.
			TextLayoutOffset = new Point32(padding.Left, padding.Top);

			if (UseTwoPassLayout)
			{
				var bounds = input.GetBoundsRequest(this);
				if (bounds.FirstChildState.IsEmpty)
				{
					// The text owner (Aggregate or Content) is calculating its bounds
					// by way of the maximum parameters, so we'll use the maximum size.
					var size = input.LayoutCell.Parameters.SizeRequestMaximum;
					// The layout size is the available size minus the padding, taken here from the
					// maximum size request.
					TextLayout.LayoutSize = new Size32(size.Width - padding.Horizontal, size.Height - padding.Vertical);
				}
				else
				{
					// Otherwise the size comes from the bounds this view has been offered, again
					// minus the padding.
					TextLayout.LayoutSize = new Size32(bounds.Bounds.Width - padding.Horizontal, bounds.Bounds.Height - padding.Vertical);
				}
			}

			// Layout text.
			var textSize = Expansion == XTextExpansion.None ? Size32.Empty :
				TextLayout.GetSize();

			// Clear height if text doesn't expand height.
			if ((Expansion & XTextExpansion.Height) == 0) textSize.Height = 0;

			// Clear width if text doesn't expand width.
			if ((Expansion & XTextExpansion.Width) == 0) textSize.Width = 0;

			// Include caret width in total size.
			return Size32.Max(Size32.Max(base.GetCompressedSize(input), textSize + padding.Size + new Size32(XPlatform.Current.CaretWidth, 0)), new Size32(0, imageHeight));
		}
		#endregion
	}
}
