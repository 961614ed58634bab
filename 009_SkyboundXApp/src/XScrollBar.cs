using System;
using System.ComponentModel;
using Skybound.Selective;
using Skybound.Responsive.Layout;

namespace Skybound.XApp
{
	/// <summary>
	/// Represents an <see cref="XView"/> that allows you to scroll to Value using a thumb
	/// when the user cannot see the content you want to scroll.
	/// </summary>
	/// <remarks>
	/// The LargeChange property value specifies the increment that moves the thumb. The minimum of the range is at the left
	/// or upper position for horizontal and vertical XScrollBars respectively. The maximum of the range is UserMaximum.
	/// </remarks>
	public class XScrollBar : XVisual
	{
		/// <summary>
		/// Used internally to decide whether <see cref="UpdateThumb"/> must recalculate the thumb.
		/// </summary>
		private bool ThumbNeedsUpdate = false;

		private int _ThumbLength;
		private Rect32 _ScrollArea;
		private int _Minimum;
		private int _Value;
		private XOrientation _Orientation;
		private XScrollBarButtonVisibility _ButtonVisibility;

		/// <summary>
		/// Initializes a new instance of the <see cref="XScrollBar"/> class.
		/// </summary>
		/// <param name="orientation">One of the <see cref="XOrientation"/> values.</param>
		public XScrollBar(XOrientation orientation)
			: this()
		{
			Orientation = orientation;
		}

		private int _LargeChange = 10;
		private int _SmallChange = 1;
		private int _LineChange = 1;
		private int _Maximum = 100;

		private bool _ScrollTracking = true;

		public XScrollBar()
			: base()
		{
			// The page areas and thumb are added after the line buttons; the lambdas read
			// LineChange and LargeChange on each click, so later changes apply at once.
			Visuals.Add(
				UpButton = new ScrollButtonVisual(this, () => -this.LineChange), DownButton = new ScrollButtonVisual(this, () => +this.LineChange),
				PageUpButton = new ScrollButtonVisual(this, () => -this.LargeChange), PageDownButton = new ScrollButtonVisual(this, () => +this.LargeChange), Thumb = new ScrollThumbVisual(this)
			);
		}

		[Browsable(false)]
		public XVisual UpButton { get; private set; }

		[Browsable(false)]
		public XVisual DownButton { get; private set; }

		[Browsable(false)]
		public XVisual Thumb { get; private set; }

		[Browsable(false)]
		public XVisual PageUpButton { get; private set; }

		[Browsable(false)]
		public XVisual PageDownButton { get; private set; }

		/// <summary>
		/// Layout depends only on size, so moves without a resize skip the relayout.
		/// </summary>
		protected override void OnOffsetBoundsChanged(XBoundsChangedEventArgs e)
		{
			base.OnOffsetBoundsChanged(e);

			if (e.OldBounds.Size != Size)
			{
				RepositionChildVisuals();
				RequestRepaint();
			}
		}

		/// <summary>
		/// Returns <paramref name="pt"/> if horizontal, otherwise returns the point with X and Y inverted.
		/// </summary>
		/// <param name="pt">The value to be returned if <see cref="Orientation"/> is <see cref="XOrientation.Horizontal"/>,
		/// otherwise a new value with X and Y inverted will be returned.</param>
		/// <returns></returns>
		private Point32 Flip(Point32 pt)
		{
			return Orientation != XOrientation.Vertical ? pt : new Point32(pt.Y, pt.X);
		}

		/// <summary>
		/// Returns <paramref name="sz"/> if horizontal, otherwise returns the sz with X and Y inverted.
		/// </summary>
		/// <param name="sz">The value to be returned if <see cref="Orientation"/> is <see cref="XOrientation.Horizontal"/>,
		/// otherwise a new value with X and Y inverted will be returned.</param>
		/// <returns></returns>
		private Size32 Flip(Size32 sz)
		{
			return Orientation != XOrientation.Vertical ? sz : new Size32(sz.Height, sz.Width);
		}

		/// <summary>
		/// Returns <paramref name="rc"/> if horizontal, otherwise returns the rc with X and Y inverted.
		/// </summary>
		/// <param name="rc">The value to be returned if <see cref="Orientation"/> is <see cref="XOrientation.Horizontal"/>,
		/// otherwise a new value with X and Y inverted will be returned.</param>
		/// <returns></returns>
		private Rect32 Flip(Rect32 rc)
		{
			return Orientation != XOrientation.Vertical ? rc : new Rect32(rc.Y, rc.X, rc.Height, rc.Width);
		}

		private Size32 FlipSize { get { return Flip(Size); } }

		/// <summary>
		/// Lays out buttons, scroll area and thumb from the current size, orientation and button
		/// visibility.
		/// </summary>
		private void RepositionChildVisuals()
		{
			int height = FlipSize.Height;
			// Both button and minimum thumb length come from the platform's scroll bar thickness.
			int buttonLength = XPlatform.Current.HorizontalScrollBarHeight;
			int thumbLength = buttonLength;
			int hiddenAmount = 0;

			// On a Mac with PlatformDependant, buttons hide only when the track holds at least two
			// thumb lengths.
			bool buttonsHidden = ButtonVisibility == XScrollBarButtonVisibility.Hidden ||
				ButtonVisibility == XScrollBarButtonVisibility.PlatformDependant && Platform.OS == PlatformOS.Mac && FlipSize.Width >= thumbLength * 2;
			// Too short to fit the thumb beside the buttons, so the thumb gets empty bounds, and
			// page areas are then emptied too.
			if (FlipSize.Width < thumbLength + (buttonsHidden ? 0 : 2 * buttonLength))
			{
				Thumb.OffsetBounds = Rect32.Empty;
			}
			else
			{
				Thumb.OffsetBounds = Flip(new Rect32(0, 0, thumbLength, height));
			}

			if (buttonsHidden)
			{
				UpButton.OffsetBounds = Rect32.Empty;
				DownButton.OffsetBounds = Rect32.Empty;
				_ScrollArea = LocalBounds;
			}
			else
			{
				if (FlipSize.Width < buttonLength * 2)
				{
					// Narrow bars shrink each button by half the shortfall, capped at half a
					// button. With 16-pixel buttons and width 20: (32-20)/2 = 6, so each button is
					// 10.
					hiddenAmount = (int)Math.Round(Math.Min((buttonLength * 2 - FlipSize.Width) / 2f, buttonLength / 2f), MidpointRounding.AwayFromZero);
				}

				int backButtonLength = buttonLength - hiddenAmount;
				int fwdButtonLength = buttonLength - hiddenAmount;
				UpButton.OffsetBounds = Flip(new Rect32(0, 0, backButtonLength, height));
				// Down button sits against the far end; Math.Max keeps it from starting before 0
				// when the bar is shorter than one button.
				DownButton.OffsetBounds = Flip(new Rect32(Math.Max(FlipSize.Width, buttonLength) - fwdButtonLength, FlipSize.Height - height, fwdButtonLength, height));
				// Track length is what remains between the shrunken buttons, never below zero.
				_ScrollArea = Flip(new Rect32(buttonLength, 0, Math.Max(FlipSize.Width - backButtonLength - fwdButtonLength, 0), FlipSize.Height));
			}

			InvalidateThumb();
		}

		private void InvalidateThumb()
		{
			// The flag makes UpdateThumb recalculate; clearing it at the end prevents repeat work.
			ThumbNeedsUpdate = true;
			UpdateThumb();
		}

		private void UpdateThumb()
		{
			if (!ThumbNeedsUpdate) { return; }

			ThumbLength = CalculateThumbLength(ScrollArea);
			Int32 thumbSpace = Flip(ScrollArea).Width - ThumbLength;

			// Thumb position maps Minimum..UserMaximum, not Maximum, onto the free track. With Min
			// 0, Max 100, LargeChange 10, Value 45 on a 90-pixel free track: 45/90 = 0.5, 45
			// pixels.
			float valueRangeLength = UserMaximum - (float)Minimum;
			// An empty or inverted range puts the thumb at the start and avoids dividing by zero.
			float valuePosition = valueRangeLength <= 0 ? 0 : (Value - Minimum) / valueRangeLength;
			int thumbOffset = Flip(ScrollArea).X + (int)(thumbSpace * valuePosition);
			SetThumbOffset(thumbOffset);

			InvalidateScrollArea();
			ThumbNeedsUpdate = false;
		}

		private int CalculateThumbLength(Rect32 trackBounds)
		{
			float valueRange = Maximum - Minimum;
			// Thumb fraction is LargeChange over the full range, capped at 1: 10/100 gives a tenth
			// of the track, then raised to at least one scroll bar thickness.
			float thumbLength = valueRange == 0 ? 0 : (float)LargeChange / valueRange;
			if (thumbLength > 1) { thumbLength = 1; }
			return Math.Max((int)((float)Flip(trackBounds).Width * thumbLength), XPlatform.Current.HorizontalScrollBarHeight);
		}

		private void InvalidateScrollArea()
		{
			RequestRepaint(_ScrollArea);
		}

		/// <summary>
		/// Gets or sets the length of the thumb in horizontal units regardless of the value of <see cref="Orientation"/>.
		/// For horizontal scroll bars, the thumb width.  For vertical scroll bars, the thumb height.
		/// If set to a value below 1, it is changed to 1.
		/// </summary>
		private int ThumbLength
		{
			get
			{
				return _ThumbLength;
			}

			set
			{
				_ThumbLength = value < 1 ? 1 : value;
			}
		}

		/// <summary>
		/// Gets the area within which the thumb must stay, not including buttons.
		/// </summary>
		public Rect32 ScrollArea { get { return _ScrollArea; } }

		/// <summary>
		/// Sets the offset of the <see cref="Thumb"/> along the scroll bar, limited to <see cref="ScrollArea"/>,
		/// and repositions <see cref="PageUpButton"/> and <see cref="PageDownButton"/> around it.
		/// </summary>
		/// <param name="offset">The new X for the thumb</param>
		private void SetThumbOffset(int offset)
		{
			Rect32 scrollArea = Flip(ScrollArea);
			// Keeps the thumb inside the track; the start bound wins when the track is shorter
			// than the thumb.
			if (offset < scrollArea.Left)
				offset = scrollArea.Left;
			else if (offset > scrollArea.Right - ThumbLength)
				offset = scrollArea.Right - ThumbLength;
			// A thumb with no thickness means the bar was too short, so both page areas are
			// emptied and the thumb stays empty.
			if (Flip(Thumb.OffsetBounds.Size).Height == 0)
			{
				this.PageUpButton.OffsetBounds = Rect32.Empty;
				this.PageDownButton.OffsetBounds = Rect32.Empty;
			}
			else
			{
				this.Thumb.OffsetBounds = Flip(new Rect32(offset, Flip(Thumb.OffsetBounds).Top, ThumbLength, Flip(Thumb.OffsetBounds.Size).Height));
				var thumbBounds = Flip(Thumb.OffsetBounds);
				// Page-up covers the track before the thumb, page-down the track after it, so a
				// click on either pages toward that side.
				this.PageUpButton.OffsetBounds = Flip(new Rect32(scrollArea.X, scrollArea.Y, offset - scrollArea.Left, thumbBounds.Height));
				this.PageDownButton.OffsetBounds = Flip(new Rect32(thumbBounds.Right, thumbBounds.Top, scrollArea.Right - thumbBounds.Right, scrollArea.Height));
			}
		}

		/// <summary>
		/// Calculates the <see cref="Value"/> from the position of the <see cref="Thumb"/> within <see cref="ScrollArea"/>
		/// and <see cref="ThumbLength"/>.  The start of the track represents <see cref="Minimum"/>, and the end
		/// represents <see cref="UserMaximum"/>.
		/// </summary>
		/// <returns>The calculated value.</returns>
		private int GetValueAtThumbOffset()
		{
			Rect32 scrollArea = Flip(ScrollArea);
			Rect32 thumbBounds = Flip(Thumb.OffsetBounds);
			Int32 thumbSpace = scrollArea.Width - ThumbLength;
			// Inverse of the placement in UpdateThumb; a zero free track maps to Minimum.
			float valuePosition = thumbSpace == 0 ? 0 : ((float)thumbBounds.Left - scrollArea.Left) / thumbSpace;
			if (valuePosition > 1) { valuePosition = 1; }
			else if (valuePosition < 0) { valuePosition = 0; }
			if (valuePosition == 0) { return Minimum; }
			else if (valuePosition == 1) { return UserMaximum; }
			var valueRange = UserMaximum - Minimum;
			// Snaps to multiples of SmallChange from Minimum. Range 90, position 0.5, SmallChange
			// 4: 45/4 rounds to 11, giving 44. The ends return exactly Minimum or UserMaximum.
			int newValue = Minimum + (int)Math.Round(valueRange * valuePosition / Math.Max(SmallChange, 1)) * Math.Max(SmallChange, 1);
			if (newValue < Minimum) { return Minimum; }
			else if (newValue > UserMaximum) { return UserMaximum; }
			return newValue;
		}

		/// <summary>
		/// Gets or sets a value to be added to or subtracted from the <see cref="Value"/> property when the thumb is moved a large distance.
		/// If set to a negative value, throws an ArgumentException.
		/// </summary>
		[Description("A value to be added to or subtracted from the Value property when the thumb is moved a large distance.")]
		[DefaultValue(10)]
		[Category("Behavior")]
		public int LargeChange
		{
			get
			{
				return _LargeChange;
			}

			set
			{
				if (_LargeChange != value)
				{

					if (value < 0)
					{
						throw new ArgumentException("LargeChange cannot be set to a negative number");
					}
					// Value is pulled down so it stays within the new UserMaximum, but never below
					// 0.
					if (Value > Maximum - value)
					{
						Value = Math.Max(Maximum - value, 0);
					}
					_LargeChange = value;
					InvalidateThumb();
					// Relayout follows because the thumb length depends on LargeChange.
					RepositionChildVisuals();
				}
			}
		}

		/// <summary>
		/// Gets or sets a value to be added to or subtracted from the <see cref="Value"/> property when the thumb is moved a small distance.
		/// If set to a negative value, throws an ArgumentException.
		/// </summary>
		[Description("A value to be added to or subtracted from the Value property when the thumb is moved a small distance.")]
		[DefaultValue(1)]
		[Category("Behavior")]
		public int SmallChange
		{
			get
			{
				return _SmallChange;
			}

			set
			{
				if (_SmallChange != value)
				{
					if (value < 0)
					{
						throw new ArgumentException("SmallChange cannot be set to a negative number");
					}
					_SmallChange = value;
					InvalidateThumb();
				}
			}
		}

		/// <summary>
		/// Gets or sets a value to be added to or subtracted from the <see cref="Value"/> property when scrolling using the up or down buttons or mouse wheel.
		/// </summary>
		[Description("A value to be added to or subtracted from the Value property when scrolling using the up or down buttons or mouse wheel.")]
		[DefaultValue(1)]
		[Category("Behavior")]
		public int LineChange
		{
			get
			{
				return _LineChange;
			}

			set
			{
				if (_LineChange != value)
				{
					if (value < 0)
					{
						throw new ArgumentException("LineChange cannot be set to a negative number");
					}
					_LineChange = value;
					InvalidateThumb();
				}
			}
		}

		/// <summary>
		/// Gets the current upper range of values.  This is calculated from <see cref="Maximum"/> minus <see cref="LargeChange"/>.
		/// </summary>
		[Browsable(false)]
		public int UserMaximum
		{
			get
			{
				return Maximum - LargeChange;
			}
		}

		/// <summary>
		/// Gets or sets the upper limit of values of the scrollable range.
		/// <see cref="Value"/> is limited to values lower than this.
		/// </summary>
		[Description("The upper limit of values of the scrollable range.")]
		[DefaultValue(100)]
		[Category("Behavior")]
		public int Maximum
		{
			get
			{
				return _Maximum;
			}

			set
			{
				if (value != _Maximum)
				{
					// Minimum is dragged down to a smaller Maximum so the range never inverts.
					if (_Minimum > value)
					{
						_Minimum = value;
					}
					// Value is lowered before the new Maximum is stored, while the old Maximum
					// still lets SetValue accept it.
					if (value - LargeChange < Value)
					{
						Value = Math.Max(value - LargeChange, 0);
					}
					_Maximum = value;
					InvalidateThumb();
					RepositionChildVisuals();
				}
			}
		}

		/// <summary>
		/// Gets or sets the lower limit of values of the scrollable range.
		/// <see cref="Value"/> is limited to values higher than this.
		/// </summary>
		[Description("The lower limit of values of the scrollable range.")]
		[DefaultValue(0)]
		[Category("Behavior")]
		public int Minimum
		{
			get
			{
				return _Minimum;
			}

			set
			{
				if (_Minimum != value)
				{
					// Maximum is raised first so SetValue below is not rejected for exceeding the
					// old Maximum.
					if (_Maximum < value)
					{
						_Maximum = value;
					}
					// Value is raised before storing Minimum, since SetValue checks against the
					// current bounds.
					if (value > Value)
					{
						this.Value = value;
					}
					_Minimum = value;
					InvalidateThumb();
				}
			}
		}

		/// <summary>
		/// Gets or sets a numeric value that represents the current position of the thumb on the scroll bar element.
		/// </summary>
		[Description("A numeric value that represents the current position of the thumb on the scroll bar element.")]
		[DefaultValue(0)]
		[Category("Behavior")]
		public int Value
		{
			get
			{
				return _Value;
			}

			set
			{
				SetValue(value, XEventOrigin.Programmatic);
			}
		}

		/// <summary>
		/// Sets <see cref="Value"/>, ignoring values outside <see cref="Minimum"/> and <see cref="Maximum"/>.
		/// </summary>
		/// <param name="value">The desired value of the <see cref="Value"/> property.</param>
		/// <param name="origin">Specified as <see cref="XEventOrigin.UserInteraction"/> if called due to user control such as
		/// a mouse drag and <see cref="XEventOrigin.Programmatic"/> otherwise.</param>
		public void SetValue(int value, XEventOrigin origin)
		{
			if (_Value != value)
			{
				// Out-of-range values are dropped silently, not clamped. The bound is Maximum, not
				// UserMaximum, so values above UserMaximum are accepted here.
				if (value < Minimum || value > Maximum) { return; }
				_Value = value;
				if (!this.Thumb.IsMouseCaptured)
				{
					// do not invalidate while the thumb is being dragged,
					// we want full control of its painting while it is captured.
					InvalidateThumb();
				}
				OnValueChanged(new XEventOriginEventArgs(origin));
			}
		}

		/// <summary>
		/// Adds a specified amount to <see cref="Value"/>, limiting the resultant value between <see cref="Minimum"/> and <see cref="UserMaximum"/>.
		/// </summary>
		/// <param name="amount">The amount to add to <see cref="Value"/></param>
		/// <param name="origin">Indicates whether this method is called as a result of user interaction or by programmatic means</param>
		public void AdjustValue(int amount, XEventOrigin origin)
		{
			// Unlike SetValue, this clamps to Minimum..UserMaximum, so a line or page step past
			// the end lands exactly on the end.
			if (Value + amount > UserMaximum)
			{
				SetValue(UserMaximum, origin);
			}
			else
			{
				if (Value + amount < Minimum)
				{
					SetValue(Minimum, origin);
				}
				else
				{
					SetValue(Value + amount, origin);
				}
			}
		}

		private void AdjustValueByMouse(int amount)
		{
			this.AdjustValue(amount, XEventOrigin.UserInteraction);
		}

		/// <summary>
		/// Raised when <see cref="Value"/> is changed.
		/// </summary>
		public event EventHandler<XEventOriginEventArgs> ValueChanged;

		/// <summary>
		/// Raises the <see cref="ValueChanged"/> event.
		/// </summary>
		/// <param name="e">An XEventOriginEventArgs that contains the event data.</param>
		protected virtual void OnValueChanged(XEventOriginEventArgs e)
		{
			if (ValueChanged != null)
				ValueChanged(this, e);
		}

		/// <summary>
		/// Gets or sets a value that determines whether the <see cref="XScrollBar"/> is horizontal or vertical.
		/// </summary>
		[Description("A value that determines whether the scroll bar is horizontal or vertical.")]
		[DefaultValue(XOrientation.Horizontal)]
		[Category("Appearance")]
		public XOrientation Orientation
		{
			get
			{
				return _Orientation;
			}

			set
			{
				if (_Orientation != value)
				{
					_Orientation = value;
					RepositionChildVisuals();
					RequestRepaint();
				}
			}
		}

		/// <summary>
		/// Gets or sets whether dragging the thumb (<see cref="XScrollBar"/>'s <see cref="Thumb"/>) dynamically updates
		/// the <see cref="Value"/> property.  When set to <see langword="true"/>, the user is constantly notified of
		/// changes with any interested subscribers to <see cref="ValueChanged"/>.  When <see langword="false"/>, the user
		/// must release the mouse button to update the <see cref="Value"/> property.  In either case, if the value changes,
		/// the scroll bar repositions its visuals <see cref="Thumb"/>, <see cref="PageDownButton"/>, and <see cref="PageUpButton"/>.
		/// </summary>
		[Description("Whether dragging the thumb dynamically updates the Value property.")]
		[DefaultValue(true)]
		[Category("Behavior")]
		public bool ScrollTracking
		{
			get
			{
				return _ScrollTracking;
			}

			set
			{
				_ScrollTracking = value;
			}
		}

		/// <summary>
		/// Gets or sets whether the buttons on the scroll bar are visible.  Normally the values <see cref="XScrollBarButtonVisibility.PlatformDependant"/> and <see cref="XScrollBarButtonVisibility.Visible"/> will have identical results,
		/// except in Mac OS X where <see cref="XScrollBarButtonVisibility.PlatformDependant"/> causes buttons on a scroll bar to be hidden when its dimensions are double the size of one button or more.
		/// </summary>
		[Description("Whether the buttons on the scroll bar are visible.")]
		[DefaultValue(XScrollBarButtonVisibility.PlatformDependant)]
		[Category("Behavior")]
		public XScrollBarButtonVisibility ButtonVisibility
		{
			get
			{
				return _ButtonVisibility;
			}

			set
			{
				if (_ButtonVisibility != value)
				{
					_ButtonVisibility = value;
					RepositionChildVisuals();
					RequestRepaint();
				}
			}
		}

		private class ScrollButtonVisual : XVisual
		{
			private readonly XScrollBar ScrollBar;
			private readonly Func<int> GetScrollAmount;

			public ScrollButtonVisual(XScrollBar scrollBar, Func<int> getScrollAmount)
			{
				this.ScrollBar = scrollBar;
				this.GetScrollAmount = getScrollAmount;
				// Repeats the press while the left button is held, so holding a button keeps
				// scrolling.
				new XMouseDownRepeatExtender(XMouseButtons.Left).Source = this;
			}

			protected override void OnMouseDown(XMouseEventArgs e)
			{
				base.OnMouseDown(e);
				if (!e.Handled && e.IsLeftClick())
				{
					// Scrolls only when the press lands on the button, so a repeat after the
					// pointer leaves does nothing.
					if (this.LocalBounds.Contains(e.LocalLocation))
					{
						this.ScrollBar.AdjustValue(GetScrollAmount(), XEventOrigin.UserInteraction);
					}
				}
			}
		}

		private class ScrollThumbVisual : XVisual
		{
			private readonly XScrollBar ScrollBar;

			public ScrollThumbVisual(XScrollBar scrollBar)
			{
				Require.NotNull(scrollBar, "scrollBar");
				this.ScrollBar = scrollBar;
			}

			protected override void OnMouseMove(XMouseEventArgs e)
			{
				base.OnMouseMove(e);
				if (this.MouseCaptureButton.IsLeftClick(this.MouseCaptureKeyModifiers))
				{
					// Moves the thumb by the mouse delta along the bar's axis, read in horizontal
					// coordinates.
					int newOffset = ScrollBar.Flip(ScrollBar.Thumb.OffsetLocation + e.MoveOffset).X;
					ScrollBar.SetThumbOffset(newOffset);
					this.ScrollBar.InvalidateScrollArea();

					// Without tracking, Value changes only when the capture ends.
					if (ScrollBar.ScrollTracking)
					{
						ScrollBar.SetValue(ScrollBar.GetValueAtThumbOffset(), XEventOrigin.UserInteraction);
					}
				}
			}

			protected override void OnMouseCaptureButtonChanged(EventArgs e)
			{
				base.OnMouseCaptureButtonChanged(e);
				// On capture release the value is committed from where the thumb is, then the
				// thumb is snapped to the position that value maps to.
				this.ScrollBar.SetValue(ScrollBar.GetValueAtThumbOffset(), XEventOrigin.UserInteraction);
				this.ScrollBar.InvalidateThumb();
			}
		}
	}
}
