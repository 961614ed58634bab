/*
 * Lays out and paints XButton push buttons, check boxes, radio buttons and hyperlinks on a Cairo
 * drawing context. Appearance properties store their value and ask the attached Source to
 * re-measure or repaint. Attaching reserves drawing padding for the focus ring and subscribes the
 * requested-size handler when compressed text is in use; detaching undoes both. Measuring combines
 * glyph, image, text and padding sizes through a one-entry cache of text metrics. Drawing paints
 * the push-button shape as the background, then places image, glyph and text left to right,
 * centred vertically.
 */
using System;
using System.Linq;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.TextRendering;

namespace Skybound.XApp.Cairo;

public class CairoButtonRenderer<TButton> : XButtonRenderer<TButton>, ICairoButtonRenderer
	where TButton : XButton
{
	/// <summary>
	/// Extra padding around the content. MeasureSizeForText adds its size, and DrawContent
	/// subtracts its horizontal total from the bounds before aligning. The setter re-measures even
	/// when the value is unchanged.
	/// </summary>
	private Padding32 _ContentPaddingExtra = default;

	public Padding32 ContentPaddingExtra
	{
		get => _ContentPaddingExtra;
		set
		{
			_ContentPaddingExtra = value;
			if (Source is not null)
				Source.InvalidatePosition();
		}
	}

	/// <summary>
	/// Alignment only moves the content inside the bounds and does not change its measured size, so
	/// a change just repaints.
	/// </summary>
	private XHorizontalAlignment _ContentAlignment = XHorizontalAlignment.Center;

	public XHorizontalAlignment ContentAlignment
	{
		get => _ContentAlignment;
		set
		{
			if (_ContentAlignment != value)
			{
				_ContentAlignment = value;
				if (Source is not null)
					Source.RequestRepaint();
			}
		}
	}

	private FontAttributes _FontAttributes = default;

	public FontAttributes FontAttributes
	{
		get => _FontAttributes;
		set
		{
			// Merged with the platform dialog font in GetFontAttributes. A change can alter text
			// metrics, so it triggers both re-measuring and a repaint.
			if (_FontAttributes != value)
			{
				_FontAttributes = value;
				if (Source is not null)
				{
					Source.InvalidatePosition();
					Source.RequestRepaint();
				}
			}
		}
	}

	/// <summary>
	/// Optional transform applied to every brush that GetHighlightBrush builds. Gray brushes made
	/// with Brush.FromGray bypass it.
	/// </summary>
	private Func<Brush, Brush>? _AdjustHighlightBrush = default;

	public Func<Brush, Brush>? AdjustHighlightBrush
	{
		get => _AdjustHighlightBrush;
		set
		{
			if (_AdjustHighlightBrush != value)
			{
				_AdjustHighlightBrush = value;
				if (Source is not null)
					Source.RequestRepaint();
			}
		}
	}

	/// <summary>
	/// Builds an HSL brush, then passes it through AdjustHighlightBrush when one is set; alpha256
	/// defaults to 256.
	/// </summary>
	private Brush GetHighlightBrush(double hue256, double sat256, double lum256, double alpha256 = 256)
	{
		var brush = Brush.FromHsl(hue256, sat256, lum256, alpha256);

		if (AdjustHighlightBrush is not null)
			brush = AdjustHighlightBrush(brush);

		return brush;
	}

	/// <summary>
	/// In DrawButtonShape this ranks below the disabled, pressed, checked and hot states. In
	/// GetTextEffects it turns push-button text white unless the button is disabled.
	/// </summary>
	private bool _AlwaysHighlighted = false;

	public bool AlwaysHighlighted
	{
		get => _AlwaysHighlighted;
		set
		{
			_AlwaysHighlighted = value;
			if (Source is not null)
				Source.RequestRepaint();
		}
	}

	/// <summary>
	/// Setting this does not repaint; the new theme shows at the next draw, through UseDarkTheme.
	/// When null, XTheme.Current decides.
	/// </summary>
	private XTheme? _ThemeOverride = null;

	public XTheme? ThemeOverride
	{
		get => _ThemeOverride;
		set => _ThemeOverride = value;
	}

	private bool UseDarkTheme => (_ThemeOverride ?? XTheme.Current) == CairoTheme.Dark;

	#region MouseOver
	[EventHandler]
	protected virtual void MouseEnter(object sender, EventArgs e)
	{
		RequestRepaintOnMouseEnter();
	}
	#endregion

	#region Text and content
	/// <summary>
	/// Text or image changes can alter the measured size, so the button's position is invalidated.
	/// </summary>
	[EventHandler]
	private void TextChanged(object sender, EventArgs e) => Source.InvalidatePosition();

	[EventHandler]
	private void ImageChanged(object sender, EventArgs e) => Source.InvalidatePosition();
	#endregion

	#region Focus
	/// <summary>
	/// Repaints so the focus ring appears or disappears, and re-reads the virtual
	/// FocusRingDrawingPadding by freeing and allocating it again.
	/// </summary>
	[EventHandler]
	private void FocusEnter(object sender, EventArgs e)
	{
		Source.RequestRepaint();
		ReallocateFocusRingDrawingPadding();
	}

	[EventHandler]
	private void FocusLeave(object sender, EventArgs e)
	{
		Source.RequestRepaint();
		ReallocateFocusRingDrawingPadding();
	}
	#endregion

	#region Attach and detach
	/// <summary>
	/// The base attach runs first. OnDetach frees the padding and unsubscribes before its own base
	/// call runs.
	/// </summary>
	protected override void OnAttach()
	{
		base.OnAttach();

		ReallocateFocusRingDrawingPadding();
		AddGetRequestedSizeAdvice();
	}

	protected override void OnDetach()
	{
		DeallocateFocusRingDrawingPadding();
		RemoveGetRequestedSizeAdvice();

		base.OnDetach();
	}
	#endregion

	#region Drawing surface
	/// <summary>
	/// Two scaled units on each side, so the focus ring, which DrawButtonShape strokes up to
	/// InflateCopy(2) outside the button, stays inside the drawable area.
	/// </summary>
	protected virtual Padding32 FocusRingDrawingPadding =>
		new Padding32(2).ScaleCopy();

	/// <summary>
	/// Release callback returned by AllocateDrawingPadding, or null when nothing is held.
	/// Deallocating calls it and clears it, so a second deallocation does nothing.
	/// </summary>
	private Action? FreeDrawingPadding = null;

	private void ReallocateFocusRingDrawingPadding()
	{
		DeallocateFocusRingDrawingPadding();

		var p = FocusRingDrawingPadding;

		// Empty padding reserves nothing and leaves FreeDrawingPadding null.
		if (!p.IsEmpty)
			FreeDrawingPadding = Source.AllocateDrawingPadding(p);
	}

	private void DeallocateFocusRingDrawingPadding()
	{
		if (FreeDrawingPadding is not null)
		{
			FreeDrawingPadding();
			FreeDrawingPadding = null;
		}
	}
	#endregion

	#region Layout
	/// <summary>
	/// Only check boxes and radio buttons have a glyph. For other kinds the glyph size and both
	/// spacings below are zero.
	/// </summary>
	private bool HasGlyph => Source.Kind == XButtonKind.CheckBox || Source.Kind == XButtonKind.RadioButton;

	protected virtual Size32 GlyphSize =>
		HasGlyph
		? new Size32(16, 16).ScaleCopy()
		: Size32.Empty;

	protected virtual int GlyphTextSpacing =>
		HasGlyph
		? 6.ScaleX()
		: 0;

	protected virtual int ImageGlyphSpacing =>
		HasGlyph
		? 4.ScaleX()
		: 0;

	/// <summary>
	/// Its Size gives a push button's extra width and height in MeasureSizeForText. DrawContent
	/// uses only its Left, for left alignment.
	/// </summary>
	protected virtual Padding32 PushButtonPadding =>
		(PlatformOS.WindowsVista == Platform.OS ? new Padding32(10, 4, 10, 4) : new Padding32(12, 5, 12, 5)).ScaleCopy();

	/// <summary>
	/// One-entry cache keyed by the merged font and the text. _CachedText starts null while lookups
	/// use a non-null string, so the first lookup always measures.
	/// </summary>
	private FontAttributes _CachedFontAttributes;
	private string _CachedText;
	private TextMetrics _CachedTextMetrics;

	private FontAttributes GetFontAttributes() =>
		XPlatform.Current.DialogFont | FontAttributes;

	private TextMetrics GetTextMetrics(string text)
	{
		text ??= "";

		var font = GetFontAttributes();

		if (font != _CachedFontAttributes || text != _CachedText)
		{
			_CachedFontAttributes = font;
			_CachedText = text;
			_CachedTextMetrics = XTextExtensions.GetFontFace(font).MeasureText(text);
		}

		return _CachedTextMetrics;
	}

	/// <summary>
	/// Shorter text used for the compressed size. When null, it reads Source.Text, or "" when
	/// detached. Any non-null value turns on the requested-size handler, and null turns it off.
	/// </summary>
	private string? _CompressedText = null;
	public string CompressedText
	{
		get => _CompressedText ?? (Source is not null ? Source.Text : "");
		set
		{
			if (_CompressedText != value)
			{
				GetRequestedSizeAdviceRequired = value is not null;
				_CompressedText = value;
			}
		}
	}

	/// <summary>
	/// Text that DrawContent draws, with the same fallback as CompressedText. Setting it neither
	/// re-measures nor repaints.
	/// </summary>
	private string? _DisplayedText = null;
	public string DisplayedText
	{
		get => _DisplayedText ?? (Source is not null ? Source.Text : "");
		set => _DisplayedText = value;
	}

	private bool _GetRequestedSizeAdviceRequired = false;

	/// <summary>
	/// Gets a value that indicates whether the compressed size advice subscription should be present.
	/// </summary>
	private bool GetRequestedSizeAdviceRequired
	{
		get => _GetRequestedSizeAdviceRequired;
		// The removal runs while the flag is still true and the addition after it becomes true,
		// because both helpers do nothing when the flag is false.
		set
		{
			if (_GetRequestedSizeAdviceRequired != value)
			{
				if (!value)
					RemoveGetRequestedSizeAdvice();

				_GetRequestedSizeAdviceRequired = value;

				if (value)
					AddGetRequestedSizeAdvice();
			}
		}
	}

	/// <summary>
	/// Also needs a Source, so setting CompressedText before attaching subscribes nothing; OnAttach
	/// calls this again.
	/// </summary>
	private void AddGetRequestedSizeAdvice()
	{
		if (GetRequestedSizeAdviceRequired && Source is not null)
			Source.GetRequestedSizeAdvice += GetRequestedSizeAdvice;
	}

	private void RemoveGetRequestedSizeAdvice()
	{
		if (GetRequestedSizeAdviceRequired && Source is not null)
			Source.GetRequestedSizeAdvice -= GetRequestedSizeAdvice;
	}

	/// <summary>
	/// Widens the base requested size by how much wider the displayed text measures than the
	/// compressed text. For example, 80 versus 50 adds 30. A narrower displayed text shrinks the
	/// width. Height is left alone.
	/// </summary>
	private Size32 GetRequestedSizeAdvice(XView view, ILayoutBoundsInput boundsInput, Func<XView, ILayoutBoundsInput, Size32> proceed)
	{
		var baseSize = proceed(view, boundsInput);
		var button = (XButton)view;

		var compressedText = this.CompressedText;
		var displayedText = this.DisplayedText;

		if (compressedText != displayedText)
		{
			baseSize.Width += MeasureSizeForText(displayedText).Width - MeasureSizeForText(compressedText).Width;
		}

		return baseSize;
	}

	/// <summary>
	/// Push buttons add their padding size. Other kinds add the glyph width, plus GlyphTextSpacing
	/// only when the text has width. An image adds its width plus ImageGlyphSpacing. Height is the
	/// larger of the glyph, image and text heights. For example, at unit scale a check box with
	/// 40×15 text and no image gets content (22,0), and the max with (0,16) gives (40,16), so the
	/// result is 62×16.
	/// </summary>
	public Size32 MeasureSizeForText(string text)
	{
		var textSize = GetTextMetrics(text).Size;
		var contentSize = Source.Kind == XButtonKind.PushButton ? (SizeD)PushButtonPadding.Size : new SizeD(GlyphSize.Width + (textSize.Width > 0 ? GlyphTextSpacing : 0), 0);
		var imageSize = Source.Image.IfNotNull(image => image.Size + new Size32(ImageGlyphSpacing, 0));

		contentSize.Width += imageSize.Width;

		var d = ((SizeD.Max(new SizeD(0, HasGlyph ? Math.Max(GlyphSize.Height, imageSize.Height) : imageSize.Height), textSize) + contentSize + (SizeD)ContentPaddingExtra.Size)).ToSize32();

		return d;
	}

	/// <summary>
	/// Never reports less than what the compressed text needs.
	/// </summary>
	[EventHandler]
	protected virtual Size32 GetCompressedSizeAdvice(XView view, ILayoutSizeInput sizeInput, Func<XView, ILayoutSizeInput, Size32> proceed)
	=> Size32.Max(MeasureSizeForText(CompressedText), proceed(view, sizeInput));

	#endregion

	#region Drawing
	/// <summary>
	/// Only push buttons paint a background and mark the event handled. Other kinds leave it
	/// unhandled.
	/// </summary>
	[EventHandler]
	protected virtual void DrawBackground(object sender, XDrawEventArgs e)
	{
		if (Source.Kind == XButtonKind.PushButton)
		{
			DrawPushButtonBackground(e, e.Bounds, ThemeFlags);
			e.Handled = true;
		}
	}

	protected virtual void DrawPushButtonBackground(XDrawEventArgs e, RectD bounds, XThemeFlags flags)
	{
		var radius = 3;

		DrawButtonShape(e, bounds.ToRoundRect(new RectRadiusD(radius).ScaleCopy()), new RectRadiusD(radius.ScaleY()), flags);
	}

	/// <summary>
	/// width totals the image, glyph and text widths. left is the offset from the start of the
	/// content to the text. For example, a centred check box 100 wide with 40-wide text gives width
	/// 62 and left 22, so contentLeft is 19 + 22 = 41: the glyph sits at 19 and the text at 41.
	/// </summary>
	[EventHandler]
	protected virtual void DrawContent(object sender, XDrawEventArgs e)
	{
		var text = DisplayedText;
		var textMetrics = GetTextMetrics(text);
		var themeFlags = ThemeFlags;
		var width = textMetrics.Width;
		var left = 0;
		var imageWidth = 0;
		var surroundingPadding = ContentPaddingExtra;

		var glyphSize = GlyphSize;
		var hasGlyph = !glyphSize.IsEmpty && (Source.Kind == XButtonKind.RadioButton || Source.Kind == XButtonKind.CheckBox);

		if (hasGlyph)
		{
			width += glyphSize.Width + GlyphTextSpacing;
			left += glyphSize.Width + GlyphTextSpacing;
		}

		var imageSize = Source.Image.IfNotNull(image => image.Size);
		if (!imageSize.IsEmpty)
		{
			// Gap after the image: ImageGlyphSpacing when a glyph follows, otherwise
			// GlyphTextSpacing when text follows, otherwise none.
			var imageGlyphSpacing = hasGlyph ? ImageGlyphSpacing : textMetrics.Width > 0 ? GlyphTextSpacing : 0;
			width += imageSize.Width + imageGlyphSpacing;
			left += imageSize.Width + imageGlyphSpacing;
			imageWidth = imageSize.Width + imageGlyphSpacing;
		}

		// For left-aligned push buttons, the padding's left inset is folded into left, so the
		// image and text both shift right.
		if (Source.Kind == XButtonKind.PushButton && ContentAlignment == XHorizontalAlignment.Left)
			left += PushButtonPadding.Left;

		var contentSpace = e.Bounds.Width - surroundingPadding.Horizontal;
		var contentLeft =
			ContentAlignment == XHorizontalAlignment.Left ? left :
			ContentAlignment == XHorizontalAlignment.Center ? (contentSpace - width) / 2 + left :
			contentSpace - width + left;

		var font = GetFontAttributes();
		var fontFaceMetrics = XTextExtensions.GetFontFace(font).Metrics;
		var baselineAdjustment = fontFaceMetrics.InternalLeading + fontFaceMetrics.CapHeight / 2;
		var location = new PointD(e.Bounds.X + surroundingPadding.Left + contentLeft, e.Bounds.CenterY - baselineAdjustment);

		// Image and glyph are placed back from the text origin by left. The image rectangle snaps
		// to the target's pixel grid, while glyph rectangles are truncated.
		if (!imageSize.IsEmpty)
			DrawImage(e, new RectD(location.X - left, e.Bounds.CenterY - imageSize.Height / 2, imageSize.Width, imageSize.Height).SnapToPixelGridCopy(e.Context().Target.GetPixelScale()), ThemeFlags);

		if (glyphSize != Size32.Empty)
		{
			if (Source.Kind == XButtonKind.CheckBox)
				DrawCheckBoxGlyph(e, new RectD(location.X - left + imageWidth, e.Bounds.CenterY - glyphSize.Height / 2, glyphSize.Width, glyphSize.Height).TruncateCopy(), ThemeFlags);
			else if (Source.Kind == XButtonKind.RadioButton)
				DrawRadioButtonGlyph(e, new RectD(location.X - left + imageWidth, e.Bounds.CenterY - glyphSize.Height / 2, glyphSize.Width, glyphSize.Height).TruncateCopy(), ThemeFlags);
		}

		// Horizontal placement is already done, so the text is drawn left-aligned at the computed
		// point.
		if (textMetrics.Width > 0)
		{
			DrawText(e, text, font, new Rect32(location.ToPoint32(), textMetrics.Size.ToSize32Ceiling()), GetTextEffects(ThemeFlags), GetDrawTextFlags(e), XHorizontalAlignment.Left);
		}

		e.Handled = true;
	}

	/// <summary>
	/// Override point. The base passes only the location of textBounds and ignores its size.
	/// </summary>
	protected virtual void DrawText(XDrawEventArgs e, string text, FontAttributes font, Rect32 textBounds, TextEffects textEffects, DrawTextFlags flags, XHorizontalAlignment alignment)
	{
		e.DrawText(text, font, textBounds.Location, textEffects, flags, alignment);
	}

	protected virtual DrawTextFlags GetDrawTextFlags(XDrawEventArgs e)
	{
		return DrawTextFlags.None;
	}

	protected virtual void DrawImage(XDrawEventArgs e, RectD bounds, XThemeFlags flags)
	{
		Source.Image?.Draw(e.Context(), bounds: bounds, flags: flags);
	}

	protected virtual void DrawCheckBoxGlyph(XDrawEventArgs e, RectD bounds, XThemeFlags flags)
	{
		DrawGenericGlyph(e, bounds, flags, (r) => e.Context().AddRect(r), (d, r) => AddCheckMark(d, r), new Size32(10, 10).ScaleCopy());
	}

	protected virtual void DrawRadioButtonGlyph(XDrawEventArgs e, RectD bounds, XThemeFlags flags)
	{
		DrawGenericGlyph(e, bounds, flags, (r) => e.Context().AddCircle(r), (d, r) => d.AddCircle(r), new Size32(6, 6).ScaleCopy());
	}

	/// <summary>
	/// Hot or key-pressed states fill one highlighted shape inset by 1. Otherwise an outer fill
	/// inset by 1 is overlaid by an inner fill inset by 2, leaving a one-unit ring. When checked or
	/// pressed, the mark is centred inside at glyphSize: 10 for check boxes, 6 for radio buttons.
	/// </summary>
	private void DrawGenericGlyph(XDrawEventArgs e, RectD bounds, XThemeFlags flags, Action<RectD> addOutlineShape, Action<DrawingContext, RectD> addGlyphShape, Size32 glyphSize)
	{
		if (flags.IsHot() || Source.IsKeyPressed)
		{
			addOutlineShape(bounds.DeflateCopy(1));
			e.Context().Fill(flags.IsPressed() ? GetHighlightBrush(152, 160, 128) : GetHighlightBrush(152, 208, 160));
		}
		else
		{
			addOutlineShape(bounds.DeflateCopy(1));
			e.Context().Fill(flags.IsFocused() ? GetHighlightBrush(152, 208, 160) : Brush.FromGray(UseDarkTheme ? 24 : 192));
			addOutlineShape(bounds.DeflateCopy(2));
			e.Context().Fill(Brush.FromGray(UseDarkTheme ? 96 : 256));
		}

		if (flags.IsChecked() || flags.IsPressed())
		{
			addGlyphShape(e.Context(), bounds.ToRect32().AlignCopy(glyphSize, RectAlignment.Center));
			e.Context().Fill(GetGlyphContentBrush(flags));
		}
	}

	/// <summary>
	/// Precedence: disabled gives gray, then hot or pressed gives white, then a theme-dependent
	/// vertical gradient.
	/// </summary>
	protected virtual Brush GetGlyphContentBrush(XThemeFlags flags)
	{
		return flags.IsDisabled() ? Brush.FromGray(128) : flags.IsHot() || flags.IsPressed() ? Brush.White : UseDarkTheme ? Brush.MakeGradient(Brush.FromGray(256), Brush.FromGray(192)) : Brush.MakeGradient(Brush.FromGray(96), Brush.FromGray(0));
	}

	/// <summary>
	/// State picks the colours in this order: disabled, pressed or checked, hot, AlwaysHighlighted,
	/// normal. The fill is a gradient of the background lightened by 32 and by 16, capped at 256,
	/// and reversed when pressed. A focus ring or a bottom highlight comes first, then the outline
	/// at 0.5 inset, the fill at 1 inset and, when enabled, light and dark bevel bands.
	/// </summary>
	protected void DrawButtonShape(XDrawEventArgs e, RoundRectD buttonBounds, RectRadiusD focusRectRadius, XThemeFlags flags)
	{
		Require.NotNull(e, nameof(e));

		var backgroundBrush = Brush.FromGray(240);
		var outlineBrush = Brush.FromGray(0, 86);

		if (flags.IsDisabled())
		{
			backgroundBrush = Brush.FromGray(UseDarkTheme ? 40 : 240);
		}
		else if (flags.IsPressed() || flags.IsChecked())
		{
			backgroundBrush = GetHighlightBrush(152, 160, 128);
			outlineBrush = GetHighlightBrush(152, 192, 96, alpha256: 192);
		}
		else if (flags.IsHot())
		{
			backgroundBrush = GetHighlightBrush(152, 208, 160);
			outlineBrush = GetHighlightBrush(152, 192, 96, alpha256: 192);
		}
		else if (AlwaysHighlighted)
		{
			backgroundBrush = GetHighlightBrush(152, 200, 180);
			outlineBrush = GetHighlightBrush(152, 192, 96, alpha256: 192);
		}
		else
		{
			backgroundBrush = Brush.FromGray(UseDarkTheme ? 64 : 212);
		}

		var fillBrush = Brush.MakeGradient(
			backgroundBrush.AdjustLuminance(a => Math.Min(a + 32, 256)),
			backgroundBrush.AdjustLuminance(a => Math.Min(a + 16, 256))
		);

		if (flags.IsPressed())
			fillBrush = fillBrush.ReverseGradient();

		var context = e.Context();
		var rect = buttonBounds.Rect;

		// A negative vertical radius skips both the focus ring and the bottom highlight.
		if (focusRectRadius.MaxRadius.Vertical >= 0)
		{
			if ((flags.IsFocused() || flags.IsAcceptButton()) && !flags.IsPressed())
			{
				var focusBounds = new RoundRectD(rect, focusRectRadius);

				// Save and Restore keep the ring's clip and line width from leaking.
				// CairoDrawEventArgs checks afterwards that saves and restores balance.
				context.Save();

				// The even-odd clip keeps only the band between the 2-unit inflation and the
				// 0.5-unit deflation. The ring stroked at 0.75 outside is confined to that band.
				context.AddRoundRect(focusBounds.InflateCopy(2));
				context.AddRoundRect(focusBounds.DeflateCopy(.5));

				context.FillRule = Skybound.Cairo.FillRule.EvenOdd;

				context.Clip();
				context.LineWidth = 1.5;

				context.AddRoundRect(focusBounds.InflateCopy(.75));

				var ringBrush = UseDarkTheme ? GetHighlightBrush(152, 224, 144, alpha256: 96) : GetHighlightBrush(152, 256, 128, alpha256: 64);

				if (UseDarkTheme)
				{
					ringBrush = Brush.MakeGradient(ringBrush, .9, ringBrush, ringBrush.AdjustSaturation(sat => Math.Min(256, sat + 32)).AdjustLuminance(lum => Math.Min(256, lum + 64)));
				}

				context.Stroke(ringBrush);

				context.Restore();
			}
			else
			{
				context.AddRoundRect(buttonBounds.DeflateCopy(.5).OffsetCopy(0, 1));
				context.Stroke(Brush.MakeGradient(Brush.FromGray(256, 0), .75, Brush.FromGray(256, 0), Brush.FromGray(256, UseDarkTheme ? 40 : 128)));
			}
		}

		context.AddRoundRect(buttonBounds.DeflateCopy(.5));
		context.Stroke(outlineBrush);

		context.AddRoundRect(buttonBounds.DeflateCopy(1));
		context.Fill(fillBrush);

		if (!flags.IsDisabled())
		{
			// The even-odd pairs fill only the strip between the 1-inset shape and an unevenly
			// inset copy. The fill rule is context state that is not saved here, so it is reset to
			// Winding afterwards.
			context.FillRule = Skybound.Cairo.FillRule.EvenOdd;

			context.AddRoundRect(buttonBounds.DeflateCopy(1));
			context.AddRoundRect(buttonBounds.DeflateCopy(2, 2, 1, 1));
			context.Fill(Brush.FromGray(256, alpha256: UseDarkTheme ? 32 : 64));

			context.AddRoundRect(buttonBounds.DeflateCopy(1));
			context.AddRoundRect(buttonBounds.DeflateCopy(1, 1, 2, 2));
			context.Fill(Brush.FromGray(0, 16));

			context.FillRule = Skybound.Cairo.FillRule.Winding;
		}
	}

	/// <summary>
	/// Adds a closed six-point polygon, defined on a 10×10 grid, scaled to the bounds. With 20×20
	/// bounds, (10,3) becomes (20,6). The caller fills it.
	/// </summary>
	protected static void AddCheckMark(DrawingContext context, RectD bounds)
	{
		Require.NotNull(context, nameof(context));

		var polygon = new PointD[]
		{
			new(0, 6),
			new(3.5, 9.5),
			new(10, 3),
			new(8.5, 1.5),
			new(3.5, 6.5),
			new(1.5, 4.5),
		}.Select(pt => new PointD(pt.X / 10 * bounds.Width, pt.Y / 10 * bounds.Height)).ToArray();

		context.MoveTo(bounds.X + polygon[0].X, bounds.Y + polygon[0].Y);

		for (var i = 1; i < polygon.Length; i++)
		{
			context.AddLineTo(bounds.X + polygon[i].X, bounds.Y + polygon[i].Y);
		}

		context.ClosePath();
	}

	/// <summary>
	/// Starts from theme text colour, with disabled overriding everything. Push-button text turns
	/// white when highlighted and gets a one-unit upward shadow in the dark theme. Hyperlinks use a
	/// highlight colour, hide the underline while hot and gain a highlight when focused.
	/// </summary>
	protected virtual TextEffects GetTextEffects(XThemeFlags flags)
	{
		TextEffects me = Brush.FromGray(UseDarkTheme ? 256 : 0);

		if (flags.IsDisabled())
		{
			me = Brush.FromGray(96);
		}
		else
		{
			if (Source.Kind == XButtonKind.PushButton && (flags.IsHot() || flags.IsPressed() || AlwaysHighlighted))
			{
				me = Brush.White;
			}
			else if (Source.Kind == XButtonKind.PushButton)
			{
				if (UseDarkTheme)
				{
					me.ShadowOffset = new Point32(0, -1);
					me.ShadowBrush = Brush.FromGray(0, 48);
				}
			}
			else if (Source.Kind == XButtonKind.HyperLink)
			{
				me = flags.IsHot() || flags.IsPressed() ? GetHighlightBrush(152, 226, 160) : GetHighlightBrush(152, 226, 144);
				me.UnderlineThickness = 1;
				me.UnderlineStyle = flags.IsHot() ? TextLineStyle.None : TextLineStyle.Solid;

				if (flags.IsFocused())
					me.Highlight = GetHighlightBrush(152, 226, 160, alpha256: 64);
			}
		}

		return me;
	}
	#endregion
}
