using System;

namespace Skybound.XApp {
    /// <summary>
    /// Only Text, Password, ReadOnly and Numeric hold free text; RadioButtons presents a choice
    /// instead.
    /// </summary>
    public enum XAlertFieldType {
        Text,
        Password,
        ReadOnly,
        Numeric,
        RadioButtons,
    }

    public enum XAlertIcon {
        None,
        Info,
        Warning,
        Error,
        Question,
        SecurityPrompt,
        Download,
        Application,
    }

    // keep in sync with FlashWindowService
    public enum XAnimationCurve : ushort {
        Linear,
        Accelerate,
        Decelerate,
        AccelerateToMidpoint,
    }

    // keep in sync with FlashWindowService
    public enum XAnimationRepeatMode : ushort {
        None,
        Restart,
        Reverse,
    }

    public enum XBoundsChangedSource {
        System,
        Application,
    }

    public enum XButtonKind {
        PushButton,
        HyperLink,
        CheckBox,
        RadioButton,
    }

    [Flags]
    public enum XCaretFlags {
        None = 0,
        Beginning = 1 << 0,
        End = 1 << 1,
        TopRow = 1 << 2,
        BottomRow = 1 << 3,
    }

    /// <summary>
    /// Custom is zero, so a default value means a custom cursor rather than a system one.
    /// </summary>
    public enum XCursorID {
        Custom,
        Pointer,
        Wait,
        WaitPointer,
        HelpPointer,
        DragMovePointer,
        DragCopyPointer,
        IBeam,
        Cross,
        SizeLeft,
        SizeTop,
        SizeRight,
        SizeBottom,
        SizeTopLeft,
        SizeTopRight,
        SizeBottomLeft,
        SizeBottomRight,
        SizeAll,
        SplitLeftRight,
        SplitUpDown,
        NoDrop,
        Hand,
        /// <summary>
        /// Code may use Invisible as the count or upper bound of the cursor IDs, so new IDs go
        /// above it.
        /// </summary>
        Invisible, // must remain last
    }

    public enum XDialogButtonOrder {
        PlatformDependant,
        Windows,
        OSX,
    }

    /// <summary>
    /// Each single button is one bit, so combinations such as YesNoCancel (Yes | No | Cancel = 4 |
    /// 8 | 1 = 13) can be tested bitwise.
    /// </summary>
    public enum XDialogButtons {
        None   = 0,
        Cancel = 1 << 0,
        OK     = 1 << 1,
        Yes    = 1 << 2,
        No     = 1 << 3,
        OKCancel        = OK | Cancel,
        YesNo           = Yes | No,
        YesNoCancel     = YesNo | Cancel,
    }

    /// <summary>
    /// Each result takes the bit of the button that produced it, so a result casts straight to
    /// XDialogButtons, for example OK = 2 in both.
    /// </summary>
    public enum XDialogResult {
        None   = 0,
        Cancel = (int)XDialogButtons.Cancel,
        OK     = (int)XDialogButtons.OK,
        Yes    = (int)XDialogButtons.Yes,
        No     = (int)XDialogButtons.No,
    }

    // keep in sync with DragDropService
    public enum XDragAction {
        Continue,
        Drop,
        Cancel,
    }

    // keep in sync with DragDropService
    // keep in sync with DragDropOperationArgs
    [Flags]
    public enum XDragEffects {
        None  = 0,
        Copy  = 1 << 0,
        Move  = 1 << 1,
        Link  = 1 << 2,
        /// <summary>
        /// Kept apart from the effect bits so a scroll request can be combined with Copy, Move or
        /// Link.
        /// </summary>
        Scroll= 1 << 31,
        All   = Copy | Move | Scroll,
    }

    public enum XEventOrigin {
        UserInteraction,
        Programmatic,
    }

    public enum XEventPhase {
        Preview,
        Process,
        Review,
    }

    public enum XHorizontalAlignment {
        Left,
        Center,
        Right,
    }

    public enum XLeftRightAlignment {
        Left,
        Right,
    }

    public enum XMenuCheckedTextUsage {
        PlatformDependant,
        Always,
        Never,
    }

    // keep in sync with DragDropService
    // keep in sync with MouseEventArgs
    [Flags]
    public enum XMouseButtons {
        None   = 0,
        Left   = 1 << 0,
        Middle = 1 << 1,
        Right  = 1 << 2,
        XButton1 = 1 << 3,
        XButton2 = 1 << 4,
    }

    public enum XMouseHitTest {
        Opaque,
        Transparent,
        Minimize,
        Maximize,
        Close,
        Caption,
        ResizeLeft,
        ResizeTop,
        ResizeRight,
        ResizeBottom,
        ResizeTopLeft,
        ResizeTopRight,
        ResizeBottomLeft,
        ResizeBottomRight,
    }

    public enum XOrientation {
        Horizontal,
        Vertical,
    }

    public enum XProgressAppearance {
        Elliptical,
        Horizontal,
        Vertical,
    }

#if false // XScreenPopupOptions is declared again in XScreen.cs, beside the code that reads it; that copy builds.
    /// <summary>
    /// The low four bits (PositionMask = 0xF) hold the position bits. Combining PositionLeft with
    /// PositionTop gives 3, and RightToLeft = 16 lies outside the mask.
    /// </summary>
    public enum XScreenPopupOptions {
        PositionMask   = 0xF,
        PositionLeft   = 1 << 0,
        PositionTop    = 1 << 1,
        PositionRight  = 1 << 2,
        PositionBottom = 1 << 3,
        RightToLeft    = 1 << 4,
    }
#endif

    public enum XScrollBarButtonVisibility {
        PlatformDependant,
        Visible,
        Hidden,
    }

    public enum XScrollBarVisibility {
        Hidden,
        Visible,
        Invisible,
    }

    public enum XTabBarCloseButtonIcon {
        X,
        PowerSymbol,
    }

    /// <summary>
    /// Width and Height are single bits, so WidthAndHeight = 3 is their union even though this enum
    /// has no Flags attribute.
    /// </summary>
    public enum XTextExpansion {
        None   = 0,
        Width  = 1,
        Height = 2,
        WidthAndHeight = 3,
    }

    public enum XTextOverflow {
        Clip,
        WordWrap,
    }

    [Flags]
    public enum XThemeFlags {
        None          = 0,
        Hot           = 1 << 0,
        Pressed       = 1 << 1,
        Focused       = 1 << 2,
        Selected      = 1 << 3,
        Disabled      = 1 << 4,
        Checked       = 1 << 5,
        CheckedMixed  = 1 << 6,
        DropDownButton  = 1 << 7,
        DropDownButtonHot       = 1 << 8,
        DropDownButtonPressed   = 1 << 9,
        DropDownArrow = 1 << 10,
        Vertical      = 1 << 11,
        First         = 1 << 12,
        Last          = 1 << 13,
        AcceptButton  = 1 << 14,
        WindowInactive = 1 << 15,
        DarkBackground = 1 << 16,
        Active         = 1 << 17,
        PrimarySelection = 1 << 18,
        MouseFlags    = Hot | Pressed | DropDownButtonHot | DropDownButtonPressed,
    }

    public enum XTopBottomAlignment {
        Top,
        Bottom,
    }

    public enum XTranslation {
        OffsetToWindow,
        OffsetToScreen,
        OffsetToLocal,
        WindowToOffset,
        WindowToScreen,
        WindowToLocal,
        ScreenToOffset,
        ScreenToWindow,
        ScreenToLocal,
        LocalToOffset,
        LocalToWindow,
        LocalToScreen,
    }

    /// <summary>
    /// The values start at 0x10 steps, leaving the low nibble free so a vertical alignment can be
    /// ORed with a horizontal value (0 to 2) into one byte. For example, Middle | Center gives
    /// 0x11.
    /// </summary>
    public enum XVerticalAlignment {
        Top    = 0x00,
        Middle = 0x10,
        Bottom = 0x20,
    }

    // A standard set of styles that can be applied to a window
    [Flags]
    public enum XWindowDecorations {
        None               = 0,
        Caption            = 1 << 0,
        Resizeable         = 1 << 1,
        MinimizeButton     = 1 << 2,
        MaximizeButton     = 1 << 3,
        SmallCaption       = Caption | 1 << 4,
        CustomCaption      = Caption | 1 << 5,
        StandardResizeableDialog = Caption | Resizeable | MinimizeButton | MaximizeButton,
        FullScreenCapable  = 1 << 6,
        FullScreenAuxiliary= 1 << 7,
        UnifiedTitleBar    = 1 << 8,
        TransparentContentArea = 1 << 9,
    }

    /// <summary>
    /// The high nibble is the platform (0x1 for Windows, 0x2 for Apple) and the low nibble is the
    /// variant, so value &amp; 0xF0 yields the platform.
    /// </summary>
    public enum XWindowFrameAppearance {
        WindowsClassic    = 0x10,
        WindowsLuna       = 0x11,
        WindowsAeroBasic  = 0x12,
        WindowsAeroGlass  = 0x13,
        AppleOSX       = 0x20,
        AppleIOS        = 0x21,
    }

    // NB: This enumeration is used as the basis for ArgumentException messages, so
    //     please take care to name the enumerations well for readability purposes.
    public enum XWindowInputKind {
        Accept,   // activatable, receives focus
        None,    // cannot be activated to receive focus
        Capture,  // receives mouse input outside of the window
    }

    public enum XWindowStartPosition {
        Automatic,
        Manual,
        CenterScreen,
        /// <summary>
        /// Value 3 is skipped, so code must not treat these values as contiguous.
        /// </summary>
        CenterParent = 4,
        Fullscreen = 5,
    }

    public enum XWindowState {
        Normal,
        Maximized,
        Minimized,
    }

    public enum XWindowSurfaceKind {
        Alpha,
        Opaque,
        OpaqueUnbuffered,
    }
}
