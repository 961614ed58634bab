// Stand-in of the macOS host API (Xamarin.Mac) for building off the Mac: only the members that
// the project's code uses, with plain bodies. It is not a working macOS.
using System;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	[Flags]
	public enum NSEventModifierMask : ulong
	{
		ShiftKeyMask = 1 << 17,
		ControlKeyMask = 1 << 18,
		AlternateKeyMask = 1 << 19,
		CommandKeyMask = 1 << 20,
		DeviceIndependentModifierFlagsMask = 0xffff0000,
	}

	public enum NSEventType : ulong
	{
		LeftMouseDown = 1, LeftMouseUp = 2, RightMouseDown = 3, RightMouseUp = 4, MouseMoved = 5,
		LeftMouseDragged = 6, RightMouseDragged = 7, KeyDown = 10, KeyUp = 11, FlagsChanged = 12,
		AppKitDefined = 13, SystemDefined = 14, ApplicationDefined = 15, ScrollWheel = 22,
		OtherMouseDown = 25, OtherMouseUp = 26, OtherMouseDragged = 27,
	}

	[Flags]
	public enum NSEventMask : ulong
	{
		LeftMouseDown = 1 << 1, LeftMouseUp = 1 << 2, RightMouseDown = 1 << 3, RightMouseUp = 1 << 4,
		MouseMoved = 1 << 5, LeftMouseDragged = 1 << 6, RightMouseDragged = 1 << 7, KeyDown = 1 << 10,
		KeyUp = 1 << 11, FlagsChanged = 1 << 12, AppKitDefined = 1 << 13, SystemDefined = 1 << 14,
		ApplicationDefined = 1 << 15, ScrollWheel = 1 << 22, OtherMouseDown = 1 << 25,
		OtherMouseUp = 1 << 26, OtherMouseDragged = 1 << 27,
	}

	[Flags]
	public enum NSDragOperation : ulong { None = 0, Copy = 1, Link = 2, Move = 16 }

	[Flags]
	public enum NSWindowStyle : ulong { Titled = 1, Closable = 2, Miniaturizable = 4, Resizable = 8, FullScreenWindow = 1 << 14 }

	[Flags]
	public enum NSWindowCollectionBehavior : ulong { FullScreenPrimary = 1 << 7, FullScreenAuxiliary = 1 << 8 }

	[Flags]
	public enum NSFontTraitMask : ulong { Italic = 1, Bold = 2, Expanded = 0x20, Condensed = 0x40 }

	public enum NSWindowLevel : long { Normal = 0, ScreenSaver = 1000 }

	public enum NSWindowOrderingMode : long { Below = -1, Out = 0, Above = 1 }

	public enum NSWindowAnimationBehavior : long { DocumentWindow = 3, AlertPanel = 5 }

	public enum NSWindowTitleVisibility : long { Visible, Hidden }

	public enum NSBackingStore : ulong { Buffered = 2 }

	public enum NSApplicationTerminateReply : ulong { Cancel, Now }

	public enum NSCellStateValue : long { Mixed = -1, Off = 0, On = 1 }

	public enum NSButtonType : ulong { Switch = 3 }

	public enum NSControlSize : ulong { Regular }

	public enum NSPanelButtonType : long { Cancel, Ok }

	public enum NSCompositingOperation : ulong { Copy = 1, SourceOver = 2 }

	public enum NSBitmapImageFileType : ulong { Png = 4 }

	public enum NSTextAlignment : long { Left, Right, Center }

	public enum NSLineBreakMode : ulong { ByWordWrapping, Clipping = 2 }

	public enum NSUnderlineStyle : long { Single = 1, Double = 9 }

	[Flags]
	public enum NSStringDrawingOptions : long { UsesLineFragmentOrigin = 1 }

	public delegate CGRect NSWindowSheetRect(NSWindow window, NSWindow sheet, CGRect usingRect);

	public delegate bool NSObjectPredicate(NSObject sender);

	public delegate NSApplicationTerminateReply NSApplicationTermination(NSApplication sender);

	public delegate NSEvent LocalEventHandler(NSEvent theEvent);

	public class NSResponder : NSObject
	{
		public NSResponder() { }
		public NSResponder(IntPtr handle) : base(handle) { }

		public NSMenu Menu { get; set; }
		/// <summary>
		/// Always null in this stub; AppKit's NSResponder passes the request along the responder
		/// chain, so views in a window normally get the window's undo manager.
		/// </summary>
		public virtual NSUndoManager UndoManager { get { return null; } }

		public virtual bool AcceptsFirstResponder() { return false; }
		public virtual bool BecomeFirstResponder() { return true; }
		public virtual bool ResignFirstResponder() { return true; }
		public virtual void MouseDown(NSEvent theEvent) { }
		public virtual void MouseUp(NSEvent theEvent) { }
		public virtual void MouseDragged(NSEvent theEvent) { }
		public virtual void FlagsChanged(NSEvent theEvent) { }
		public virtual void NoResponderFor(Selector eventSelector) { }
		public virtual NSObject ValidRequestorForSendType(string sendType, string returnType) { return null; }
	}

	public class NSApplication : NSResponder
	{
		public NSApplication() { }
		public NSApplication(IntPtr handle) : base(handle) { }
		public NSApplication(NSCoder coder) { }

		public static bool CheckForIllegalCrossThreadCalls { get; set; }
		public static NSApplication SharedApplication { get; } = new NSApplication();

		/// <summary>
		/// Both are empty here; AppKit's Main runs the event loop and returns only when the
		/// application terminates.
		/// </summary>
		public static void Init() { }
		public static void Main(string[] args) { }

		public event EventHandler DidBecomeActive;
		public event EventHandler WillBecomeActive;
		public event EventHandler WillResignActive;
		public event EventHandler DidUpdate;
		public event EventHandler DidFinishLaunching;

		public NSApplicationTermination ApplicationShouldTerminate { get; set; }
		public virtual NSMenu MainMenu { get; set; }
		public NSWindow KeyWindow { get; private set; }
		public NSEvent CurrentEvent { get; private set; }
		public bool Active { get; private set; }

		public NSWindow WindowWithWindowNumber(nint windowNum) { return null; }
		/// <summary>
		/// Always null at once in this stub; AppKit dequeues the next matching event, waiting up to
		/// the expiration date.
		/// </summary>
		public NSEvent NextEvent(NSEventMask mask, NSDate expiration, string mode, bool deqFlag) { return null; }
		public virtual void SendEvent(NSEvent theEvent) { }
		public bool SendAction(Selector theAction, NSObject theTarget, NSObject sender) { return false; }
		public void ArrangeInFront(NSObject sender) { }
		public void Terminate(NSObject sender) { }
		public void Stop(NSObject sender) { }
		public void StopModal() { }
		public void StopModalWithCode(nint returnCode) { }
		public void BeginSheet(NSWindow sheet, NSWindow docWindow, NSObject modalDelegate, Selector didEndSelector, IntPtr contextInfo) { }
		/// <summary>
		/// Returns 0 at once without running a modal loop; AppKit blocks until StopModal or
		/// StopModalWithCode ends the session.
		/// </summary>
		public nint RunModalForWindow(NSWindow theWindow) { return 0; }
		public void EndSheet(NSWindow sheet) { }
	}

	public class NSEvent : NSObject
	{
		/// <summary>
		/// The mouse location and modifier flags are fixed at zero here, unlike AppKit, which
		/// reports the live input state.
		/// </summary>
		public static CGPoint CurrentMouseLocation { get { return CGPoint.Empty; } }
		public static NSEventModifierMask CurrentModifierFlags { get { return 0; } }
		public static nuint CurrentPressedMouseButtons { get { return 0; } }

		public NSEventType Type { get; private set; }
		public NSEventModifierMask ModifierFlags { get; private set; }
		public CGPoint LocationInWindow { get; private set; }
		public nint ClickCount { get; private set; }
		public nfloat DeltaX { get; private set; }
		public nfloat DeltaY { get; private set; }
		public string Characters { get; private set; }
		public string CharactersIgnoringModifiers { get; private set; }
		public ushort KeyCode { get; private set; }
		public bool IsARepeat { get; private set; }
		public IntPtr CGEvent { get; private set; }

		/// <summary>
		/// The time, window number, context, event number and pressure arguments are ignored in
		/// this stub.
		/// </summary>
		public static NSEvent MouseEvent(NSEventType type, CGPoint location, NSEventModifierMask flags, double time, nint wNum, NSGraphicsContext context, nint eNum, nint cNum, float pressure)
		{
			return new NSEvent { Type = type, LocationInWindow = location, ModifierFlags = flags, ClickCount = cNum };
		}

		/// <summary>
		/// The handler is never called in this stub; AppKit calls it for each matching event sent
		/// to the application.
		/// </summary>
		public static NSObject AddLocalMonitorForEventsMatchingMask(NSEventMask mask, LocalEventHandler handler) { return new NSObject(); }
		public static void RemoveMonitor(NSObject eventMonitor) { }
	}

	public class NSView : NSResponder
	{
		public NSView() { }
		public NSView(IntPtr handle) : base(handle) { }
		public NSView(NSCoder coder) { }
		public NSView(CGRect frameRect) { Frame = frameRect; }

		public virtual CGRect Frame { get; set; }
		public CGRect Bounds { get { return new CGRect(CGPoint.Empty, Frame.Size); } }
		public NSView Superview { get; private set; }
		public NSWindow Window { get; internal set; }
		public virtual bool CanBecomeKeyView { get { return false; } }
		public virtual bool MouseDownCanMoveWindow { get { return true; } }
		public string ToolTip { get; set; }

		/// <summary>
		/// Only the added view's own Window is set, and no list of subviews is kept; AppKit moves
		/// the whole subtree into the new window.
		/// </summary>
		public void AddSubview(NSView aView) { aView.Superview = this; aView.Window = Window; }
		/// <summary>
		/// Window is left set here; AppKit clears it when a view leaves its superview.
		/// </summary>
		public void RemoveFromSuperview() { Superview = null; }
		/// <summary>
		/// Always null in this stub; AppKit returns the deepest subview containing the point.
		/// </summary>
		public virtual NSView HitTest(CGPoint aPoint) { return null; }
		public virtual void DrawRect(CGRect dirtyRect) { }
		public virtual void SetFrameSize(CGSize newSize) { Frame = new CGRect(Frame.Location, newSize); }
		/// <summary>
		/// These conversions return their input unchanged, unlike AppKit, which maps between the
		/// views' coordinate systems.
		/// </summary>
		public CGPoint ConvertPointToView(CGPoint aPoint, NSView aView) { return aPoint; }
		public CGPoint ConvertPointFromView(CGPoint aPoint, NSView aView) { return aPoint; }
		public CGRect ConvertRectToView(CGRect aRect, NSView aView) { return aRect; }
		public void RegisterForDraggedTypes(string[] newTypes) { }
		public void ScrollRect(CGRect aRect, CGSize offset) { }
		public void TranslateRectsNeedingDisplay(CGRect clipRect, CGSize delta) { }
		public void SetNeedsDisplayInRect(CGRect invalidRect) { }
		public void DragImage(NSImage anImage, CGPoint viewLocation, CGSize initialOffset, NSEvent theEvent, NSPasteboard pboard, NSObject sourceObj, bool slideFlag) { }

		public virtual NSDragOperation DraggingEntered(NSDraggingInfo sender) { return NSDragOperation.None; }
		public virtual NSDragOperation DraggingUpdated(NSDraggingInfo sender) { return NSDragOperation.None; }
		public virtual void DraggingExited(NSDraggingInfo sender) { }
		public virtual bool PerformDragOperation(NSDraggingInfo sender) { return false; }
	}

	public class NSControl : NSView
	{
		public NSControl() { }
		public NSControl(CGRect frameRect) : base(frameRect) { }

		public string StringValue { get; set; }
		public NSFont Font { get; set; }
		public NSTextAlignment Alignment { get; set; }
	}

	public class NSTextField : NSControl
	{
		public NSTextField(CGRect frameRect) : base(frameRect) { }

		public bool Bezeled { get; set; }
		public bool DrawsBackground { get; set; }
		public bool Editable { get; set; }
		public bool Selectable { get; set; }
	}

	public class NSSecureTextField : NSTextField
	{
		public NSSecureTextField(CGRect frameRect) : base(frameRect) { }
	}

	public class NSButton : NSControl
	{
		public NSButton() { }
		public NSButton(CGRect frameRect) : base(frameRect) { }

		public string Title { get; set; }
		public NSCellStateValue State { get; set; }

		public void SetButtonType(NSButtonType aType) { }
	}

	public class NSWindow : NSResponder
	{
		/// <summary>
		/// The frame is taken to be the content rectangle; in AppKit a titled window's frame also
		/// includes the title bar.
		/// </summary>
		public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation) { Frame = contentRect; StyleMask = aStyle; }

		public static nint WindowNumberAtPoint(CGPoint point, nint windowNumber) { return 0; }

		public event EventHandler DidMove;
		public event EventHandler DidResize;
		public event EventHandler WillMove;
		public event EventHandler WillStartLiveResize;
		public event EventHandler DidEndLiveResize;
		public event EventHandler DidMiniaturize;
		public event EventHandler DidDeminiaturize;
		public event EventHandler DidEnterFullScreen;
		public event EventHandler DidExitFullScreen;

		public NSObjectPredicate WindowShouldClose { get; set; }
		public NSWindowSheetRect WillPositionSheet { get; set; }

		NSView _ContentView;
		public NSView ContentView { get { return _ContentView; } set { _ContentView = value; if (value != null) value.Window = this; } }
		public CGRect Frame { get; private set; }
		public string Title { get; set; }
		public string RepresentedFilename { get; set; }
		public NSWindowStyle StyleMask { get; private set; }
		public NSWindowLevel Level { get; set; }
		public NSWindowCollectionBehavior CollectionBehavior { get; set; }
		public NSWindowAnimationBehavior AnimationBehavior { get; set; }
		public NSWindowTitleVisibility TitleVisibility { get; set; }
		public NSColor BackgroundColor { get; set; }
		public nfloat AlphaValue { get; set; }
		public bool IsOpaque { get; set; }
		public bool AcceptsMouseMovedEvents { get; set; }
		public bool ReleasedWhenClosed { get; set; }
		public bool IgnoresMouseEvents { get; set; }
		public bool IsMainWindow { get; private set; }
		public bool IsMiniaturized { get; private set; }
		public bool IsZoomed { get; private set; }
		public bool InLiveResize { get; private set; }
		public nint WindowNumber { get; private set; }
		public nfloat BackingScaleFactor { get; private set; }
		public NSResponder FirstResponder { get; private set; }
		public NSWindow ParentWindow { get; private set; }
		public NSWindow[] ChildWindows { get; private set; }
		public virtual bool CanBecomeKeyWindow { get { return false; } }

		/// <summary>
		/// This stub never asks the old responder to resign or the new one to accept, and it always
		/// succeeds; AppKit calls both and can refuse the change.
		/// </summary>
		public virtual bool MakeFirstResponder(NSResponder aResponder) { FirstResponder = aResponder; return true; }
		public virtual void BecomeKeyWindow() { }
		public virtual void ResignKeyWindow() { }
		public virtual void SendEvent(NSEvent theEvent) { }
		public virtual void OrderOut(NSObject sender) { }
		public virtual void Center() { }
		public void OrderFront(NSObject sender) { }
		public void MakeKeyAndOrderFront(NSObject sender) { }
		public void OrderWindow(NSWindowOrderingMode place, nint relativeTo) { }
		/// <summary>
		/// ChildWindows is not updated here, so it stays null.
		/// </summary>
		public void AddChildWindow(NSWindow childWin, NSWindowOrderingMode place) { childWin.ParentWindow = this; }
		public void RemoveChildWindow(NSWindow childWin) { childWin.ParentWindow = null; }
		public void SetFrame(CGRect frameRect, bool display) { Frame = frameRect; }
		public void SetFrameOrigin(CGPoint aPoint) { Frame = new CGRect(aPoint, Frame.Size); }
		/// <summary>
		/// The whole path becomes the title here; AppKit shows only the file's name and also sets
		/// RepresentedFilename.
		/// </summary>
		public void SetTitleWithRepresentedFilename(string filename) { Title = filename; }
		public CGPoint ConvertBaseToScreen(CGPoint aPoint) { return aPoint; }
		public CGPoint ConvertScreenToBase(CGPoint aPoint) { return aPoint; }
		public void Display() { }
		public void DisplayIfNeeded() { }
		public void Miniaturize(NSObject sender) { }
		public void Deminiaturize(NSObject sender) { }
		public void Zoom(NSObject sender) { }
		public void ToggleFullScreen(NSObject sender) { }
	}

	public class NSPanel : NSWindow
	{
		public NSPanel() : base(CGRect.Empty, 0, NSBackingStore.Buffered, true) { }
	}

	public class NSSavePanel : NSPanel
	{
		public static NSSavePanel SavePanel { get { return new NSSavePanel(); } }

		public bool CanCreateDirectories { get; set; }
		public string[] AllowedFileTypes { get; set; }
		public string Filename { get; private set; }
		public NSUrl Url { get; private set; }

		/// <summary>
		/// No panel is shown; both overloads report Cancel at once. BeginSheet below never calls
		/// its completion handler.
		/// </summary>
		public nint RunModal() { return (nint)NSPanelButtonType.Cancel; }
		public nint RunModal(string directory, string fileName) { return (nint)NSPanelButtonType.Cancel; }
		public void BeginSheet(NSWindow window, Action<nint> onComplete) { }
	}

	public class NSOpenPanel : NSSavePanel
	{
		public static NSOpenPanel OpenPanel { get { return new NSOpenPanel(); } }

		public bool CanChooseDirectories { get; set; }
		public bool CanChooseFiles { get; set; }
	}

	public class NSAlert : NSObject
	{
		/// <summary>
		/// All message and button texts are ignored, and RunModal returns 0 without showing
		/// anything.
		/// </summary>
		public static NSAlert WithMessage(string message, string defaultButton, string alternateButton, string otherButton, string full) { return new NSAlert(); }

		public bool ShowsSuppressionButton { get; set; }
		public NSButton SuppressionButton { get; } = new NSButton();
		public NSView AccessoryView { get; set; }

		public nint RunModal() { return 0; }
		public nint RunSheetModal(NSWindow window) { return 0; }
	}

	public class NSMenu : NSObject
	{
		public bool AutoEnablesItems { get; set; }
		public NSMenuDelegate Delegate { get; set; }
		public string Title { get; set; }
		/// <summary>
		/// No items are stored: Count is always 0, ItemAt gives null and inserts do nothing.
		/// </summary>
		public nint Count { get { return 0; } }

		public static void PopUpContextMenu(NSMenu menu, NSEvent theEvent, NSView view) { }

		public NSMenuItem ItemAt(nint index) { return null; }
		public void InsertItem(NSMenuItem newItem, nint index) { }
		public NSMenuItem InsertItem(string title, Selector action, string charCode, nint index) { return null; }
		public void RemoveItemAt(nint index) { }
		public void CancelTrackingWithoutAnimation() { }
	}

	public class NSMenuItem : NSObject
	{
		public NSMenuItem() { }
		public NSMenuItem(string title) { Title = title; }

		public static NSMenuItem SeparatorItem { get { return new NSMenuItem(); } }

		public event EventHandler Activated;

		public string Title { get; set; }
		public NSMenu Submenu { get; set; }
		public bool Alternate { get; set; }
		public bool Enabled { get; set; }
		public string KeyEquivalent { get; set; }
		public NSEventModifierMask KeyEquivalentModifierMask { get; set; }
		public NSCellStateValue State { get; set; }
		public nint Tag { get; set; }
		public NSObject Target { get; set; }
		public Selector Action { get; set; }

		/// <summary>
		/// The ampersand is kept in the title here; AppKit strips it.
		/// </summary>
		public void SetTitleWithMnemonic(string stringWithAmpersand) { Title = stringWithAmpersand; }
	}

	public class NSMenuDelegate : NSObject
	{
		public virtual void MenuWillHighlightItem(NSMenu menu, NSMenuItem item) { }
		public virtual void MenuWillOpen(NSMenu menu) { }
		public virtual void MenuDidClose(NSMenu menu) { }
	}

	public class NSPopUpButtonCell : NSObject
	{
		public NSPopUpButtonCell(string stringValue, bool pullDown) { }

		public NSMenu Menu { get; set; }

		public void PerformClick(CGRect frame, NSView controlView) { }
	}

	public class NSDraggingInfo : NSObject
	{
		public NSObject DraggingSource { get; private set; }
		public NSDragOperation DraggingSourceOperationMask { get; private set; }
		public CGPoint DraggingLocation { get; private set; }
		public NSPasteboard DraggingPasteboard { get; private set; }
	}

	public class NSDraggingSource : NSObject
	{
		public virtual void DraggedImageMovedTo(NSImage image, CGPoint screenPoint) { }
		public virtual void DraggedImageEndedAtOperation(NSImage image, CGPoint screenPoint, NSDragOperation operation) { }
		public virtual NSDragOperation DraggingSourceOperationMaskForLocal(bool flag) { return NSDragOperation.None; }
	}

	public class NSPasteboard : NSObject
	{
		public static readonly NSString NSDragPasteboardName = new NSString("Apple CFPasteboard drag");
		public static readonly NSString NSStringType = new NSString("NSStringPboardType");
		public static readonly NSString NSHtmlType = new NSString("Apple HTML pasteboard type");
		public static readonly NSString NSFilenamesType = new NSString("NSFilenamesPboardType");

		public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

		public static NSPasteboard FromName(string name) { return new NSPasteboard(); }

		public nint ChangeCount { get; private set; }

		/// <summary>
		/// The change count is never incremented here, unlike AppKit, and nothing is written or
		/// read: gets give null and sets give false.
		/// </summary>
		public nint DeclareTypes(string[] newTypes, NSObject newOwner) { return ChangeCount; }
		public string GetStringForType(string dataType) { return null; }
		public bool SetStringForType(string str, string dataType) { return false; }
		public NSObject GetPropertyListForType(string dataType) { return null; }
		public bool SetPropertyListForType(NSObject plist, string dataType) { return false; }
		public NSData GetDataForType(string dataType) { return null; }
		public bool SetDataForType(NSData data, string dataType) { return false; }
	}

	public class NSCursor : NSObject
	{
		public NSCursor(NSImage newImage, CGPoint aPoint) { Image = newImage; HotSpot = aPoint; }

		/// <summary>
		/// Every standard cursor is null in this stub, unlike AppKit, which returns the system
		/// cursors.
		/// </summary>
		public static NSCursor ArrowCursor { get { return null; } }
		public static NSCursor IBeamCursor { get { return null; } }
		public static NSCursor CrosshairCursor { get { return null; } }
		public static NSCursor ClosedHandCursor { get { return null; } }
		public static NSCursor PointingHandCursor { get { return null; } }
		public static NSCursor ResizeLeftCursor { get { return null; } }
		public static NSCursor ResizeRightCursor { get { return null; } }
		public static NSCursor ResizeLeftRightCursor { get { return null; } }
		public static NSCursor ResizeUpCursor { get { return null; } }
		public static NSCursor ResizeDownCursor { get { return null; } }
		public static NSCursor ResizeUpDownCursor { get { return null; } }

		public NSImage Image { get; private set; }
		public CGPoint HotSpot { get; private set; }

		public void Set() { }
	}

	public class NSImage : NSObject
	{
		public NSImage(CGSize aSize) { Size = aSize; }

		public CGSize Size { get; set; }
		public CGImage CGImage { get { return null; } }

		public void LockFocus() { }
		public void UnlockFocus() { }
		public void Draw(CGPoint point, CGRect fromRect, NSCompositingOperation op, nfloat fraction) { }
	}

	public class NSBitmapImageRep : NSObject
	{
		public NSBitmapImageRep(CGImage cgImage) { }
		public NSBitmapImageRep(IntPtr planes, nint width, nint height, nint bps, nint spp, bool alpha, bool isPlanar, string colorSpaceName, nint rBytes, nint pBits)
		{
			Size = new CGSize(width, height);
			BytesPerRow = rBytes;
		}

		public CGSize Size { get; private set; }
		public nint BytesPerRow { get; private set; }
		public IntPtr BitmapData { get; private set; }

		public NSData RepresentationUsingTypeProperties(NSBitmapImageFileType storageType, NSDictionary properties = null) { return new NSData(); }
	}

	public static class NSColorSpace
	{
		public static readonly NSString CalibratedRGB = new NSString("NSCalibratedRGBColorSpace");
	}

	public class NSColor : NSObject
	{
		public static NSColor Clear { get { return new NSColor(); } }
		public static NSColor Black { get { return new NSColor(); } }
		public static NSColor White { get { return new NSColor(); } }
		public static NSColor Gray { get { return new NSColor(); } }
		public static NSColor LightGray { get { return new NSColor(); } }

		public static NSColor FromDeviceWhite(nfloat white, nfloat alpha) { return new NSColor(); }
		public static NSColor FromDeviceRgba(nfloat red, nfloat green, nfloat blue, nfloat alpha) { return new NSColor(); }
		public static NSColor FromPatternImage(NSImage image) { return new NSColor(); }

		public void Set() { }
		public void SetFill() { }
	}

	public class NSGradient : NSObject
	{
		public NSGradient(NSColor startingColor, NSColor endingColor) { }

		public void DrawInRect(CGRect rect, nfloat angle) { }
	}

	public static class NSBezierPath
	{
		public static void FillRect(CGRect rect) { }
	}

	public class NSGraphicsContext : NSObject
	{
		public static NSGraphicsContext CurrentContext { get; set; }

		public static NSGraphicsContext FromBitmap(NSBitmapImageRep bitmapRep) { return new NSGraphicsContext(); }
		public static NSGraphicsContext FromGraphicsPort(IntPtr graphicsPort, bool initialFlippedState) { return new NSGraphicsContext { GraphicsPort = new CGContext(graphicsPort) }; }
		public static void GlobalSaveGraphicsState() { }
		public static void GlobalRestoreGraphicsState() { }

		public CGContext GraphicsPort { get; private set; }
		public bool ShouldAntialias { get; set; }

		public void FlushGraphics() { }
	}

	public class NSFontDescriptor : NSObject
	{
		public string PostscriptName { get; private set; }
		public NSDictionary FontAttributes { get; } = new NSDictionary();
	}

	public class NSFont : NSObject
	{
		public static nfloat SystemFontSize { get { return 13; } }
		public static nfloat SmallSystemFontSize { get { return 11; } }

		public static NSFont SystemFontOfSize(nfloat fontSize) { return new NSFont { PointSize = fontSize }; }
		public static NSFont UserFixedPitchFontOfSize(nfloat fontSize) { return new NSFont { PointSize = fontSize }; }
		public static NSFont TitleBarFontOfSize(nfloat fontSize) { return new NSFont { PointSize = fontSize }; }
		/// <summary>
		/// Always null here, as if no font by that name were installed. FontWithFamily and
		/// AvailableFontNamesWithTraits below likewise give null and an empty list.
		/// </summary>
		public static NSFont FromFontName(string fontName, nfloat fontSize) { return null; }
		public static nfloat SystemFontSizeForControlSize(NSControlSize controlSize) { return SystemFontSize; }

		public string FamilyName { get; private set; }
		public nfloat PointSize { get; private set; }
		public NSFontDescriptor FontDescriptor { get; } = new NSFontDescriptor();
	}

	public class NSFontManager : NSObject
	{
		public static NSFontManager SharedFontManager { get; } = new NSFontManager();

		public NSFont FontWithFamily(string family, NSFontTraitMask traits, nint weight, nfloat size) { return null; }
		public string[] AvailableFontNamesWithTraits(NSFontTraitMask someTraits) { return new string[0]; }
	}

	public class NSStringAttributes
	{
		public NSFont Font { get; set; }
		public NSColor ForegroundColor { get; set; }
		public NSParagraphStyle ParagraphStyle { get; set; }
	}

	public static class NSStringAttributeKey
	{
		public static readonly NSString Font = new NSString("NSFont");
		public static readonly NSString ForegroundColor = new NSString("NSColor");
		public static readonly NSString BackgroundColor = new NSString("NSBackgroundColor");
		public static readonly NSString ParagraphStyle = new NSString("NSParagraphStyle");
		public static readonly NSString Shadow = new NSString("NSShadow");
		public static readonly NSString StrikethroughStyle = new NSString("NSStrikethrough");
		public static readonly NSString UnderlineColor = new NSString("NSUnderlineColor");
		public static readonly NSString UnderlineStyle = new NSString("NSUnderline");
	}

	public class NSParagraphStyle : NSObject
	{
		public NSTextAlignment Alignment { get; set; }
		public NSLineBreakMode LineBreakMode { get; set; }
	}

	public class NSMutableParagraphStyle : NSParagraphStyle
	{
	}

	public class NSShadow : NSObject
	{
		public nfloat ShadowBlurRadius { get; set; }
		public CGSize ShadowOffset { get; set; }
		public NSColor ShadowColor { get; set; }
	}

	public class NSScreen : NSObject
	{
		/// <summary>
		/// Always empty in this stub; AppKit lists the connected displays.
		/// </summary>
		public static NSScreen[] Screens { get { return new NSScreen[0]; } }

		public CGRect Frame { get; private set; }
		public CGRect VisibleFrame { get; private set; }
	}

	public static class NSScroller
	{
		public static nfloat ScrollerWidth { get { return 15; } }
	}

	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

		/// <summary>
		/// Does nothing and returns false; AppKit reveals the file in Finder.
		/// </summary>
		public bool SelectFile(string fullPath, string rootFullPath) { return false; }
	}
}
