/*
 * Hosts one XWindow inside an AppKit NSWindow and relays everything between the two.
 * MacContentView renders by flipping AppKit's dirty rectangles and its CGContext to a top-left
 * origin and handing a Cairo QuartzSurface to Interface.NotifyDraw. Mouse, keyboard, modifier,
 * drag-and-drop, move, resize, minimize and full-screen events become Interface notifications, and
 * bounds are reported in top-left screen coordinates. A static constructor swaps the title and
 * frame drawing of every NSThemeFrame in the process, so each MacWindow gets its own title text
 * and a theme-dependent gradient background. OrderOut notifies Interface, then disposes the
 * window, and Dispose clears XWindow and Interface, which is why most handlers check them for null
 * first.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Skybound.Cairo;
using Skybound.MacLibrary;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.XApp.Cairo;

namespace Skybound.XApp.Mac
{
    /// <summary>
    /// Serves as the native dialog, native window and native overlay for one XWindow. The
    /// constructor sets XWindow and Interface to that same object, and Dispose sets both back to
    /// null.
    /// </summary>
    internal class MacWindow : NSWindow, IXNativeDialog, IXNativeWindow, IXNativeOverlay
    {
        /// <summary>
        /// Serves as the single content view of a MacWindow. It draws through the window's
        /// Interface, remembers the hit-test of the last mouse press so caption clicks can minimize
        /// or move the window, and forwards drag-and-drop to the Interface.
        /// </summary>
        private class MacContentView : NSView
        {
            /// <summary>
            /// Set by the MacWindow constructor just after this view becomes the ContentView. Until
            /// then DrawRect falls back to base drawing.
            /// </summary>
            public MacWindow _WindowReference;

            /// <summary>
            /// Holds the hit-test result of the most recent MouseDown. MouseUp and MouseDragged
            /// compare it with Caption to decide whether a double-click minimizes or a drag moves
            /// the window.
            /// </summary>
            private XMouseHitTest LastMouseHitTest;

            /// <summary>
            /// Lets the runtime wrap an already existing native instance of this view.
            /// </summary>
            private MacContentView(IntPtr pointer)
                : base(pointer)
            {
            }

            /// <summary>
            /// Turns each AppKit draw pass into one NotifyDraw call. The rectangles AppKit is
            /// redrawing become a top-left-origin Region32, the CGContext is flipped so y grows
            /// downward, and the Interface paints into a QuartzSurface the size of the view.
            /// Whenever the window, its Interface or a graphics context is missing, the base
            /// implementation draws instead.
            /// </summary>
            public override void DrawRect(CGRect aRect)
            {
                var window = this._WindowReference;
                if (window == null || window.Interface == null)
                {
                    base.DrawRect(aRect);
                    return;
                }

                CGRect[] changedRects;
                int changedRectsCount;
                GetRectsBeingDrawn(out changedRects, out changedRectsCount);

                // Gathers the rectangles AppKit actually redraws, which can be less than aRect, so
                // the Interface can limit painting to them.
                var changedRegion = new Region32();
                for (int i = 0; i < changedRectsCount; i++)
                {
                    changedRegion.Or(FlipV(changedRects[i]).ToRect32());
                }

                var ctx = NSGraphicsContext.CurrentContext;
                if (ctx == null)
                {
                    base.DrawRect(aRect);
                    return;
                }

                // The graphics port handle is the raw CGContextRef that the Quartz calls and
                // QuartzSurface work on.
                var cgctx = ctx.GraphicsPort.Handle;
                if (cgctx == IntPtr.Zero)
                {
                    base.DrawRect(aRect);
                    return;
                }

                // Setup the render context for Quartz/CGContext defaults
                CGContextScaleCTM(cgctx, 1, -1);
                // The translation is applied in the already flipped space, so it needs a negative
                // height. With a height of 400, user y=0 becomes 400 (the top in AppKit terms) and
                // y=400 becomes 0.
                CGContextTranslateCTM(cgctx, 0, -this.Frame.Height);

                using (var quartzSurface = new QuartzSurface(cgctx, (int)this.Frame.Width, (int)this.Frame.Height))
                using (var dc = new DrawingContext(quartzSurface))
                {
                    // Matches the surface to the display's backing scale, for example 2.0, so
                    // Cairo draws at device resolution rather than in points.
                    quartzSurface.SetPixelScale((float)this.Window.BackingScaleFactor);
                    window.Interface.NotifyDraw(dc.ToCreateDrawEventArgs(), PointD.Empty, changedRegion);
                }

                // Runs after every draw, so a theme change or a change in active state is noticed
                // on the next repaint.
                window.UpdateCurrentTheme();
            }

            /// <summary>
            /// Direct Quartz calls on the raw context handle, used only to flip the coordinate
            /// system before rendering.
            /// </summary>
            [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
            private static extern void CGContextScaleCTM(IntPtr graphicsContext, nfloat sx, nfloat sy);

            [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
            private static extern void CGContextTranslateCTM(IntPtr graphicsContext, nfloat tx, nfloat ty);

            /// <summary>
            /// objc_msgSend binding for a message with two pointer arguments.
            /// getRectsBeingDrawn:count: returns its results through two such out pointers.
            /// </summary>
            [DllImport("libobjc", EntryPoint="objc_msgSend")]
            static extern unsafe void void_objc_msgSend_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr a, IntPtr b);
            /// <summary>
            /// AppKit writes a pointer to its own rectangle array and a count into the two locals.
            /// The rectangles are copied into a managed array and the native array is not freed
            /// here.
            /// </summary>
            private unsafe void GetRectsBeingDrawn(out CGRect[] rects, out int count)
            {
                CGRect* rectArray;
                int rectCount;
                MacContentView.void_objc_msgSend_IntPtr_IntPtr(this.Handle, new Selector("getRectsBeingDrawn:count:").Handle, (IntPtr)(void*)&rectArray, (IntPtr)(void*)&rectCount);

                count = rectCount;
                rects = new CGRect[count];

                for (int i = 0; i < count; i++)
                {
                    rects[i] = *rectArray;
                    rectArray++;
                }
            }

            /// <summary>
            /// Converts a rectangle between AppKit's bottom-left origin and a top-left origin,
            /// using the view height truncated to an integer. With a height of 400, a 50-high strip
            /// at y=0 maps to y=400-0-50=350.
            /// </summary>
            private CGRect FlipV(CGRect rect)
            {
                rect.Y = (int)this.Frame.Height - rect.Y - rect.Height;
                return rect;
            }

            /// <summary>
            /// Point version of the flip. With a height of 400, y=100 becomes 300.
            /// </summary>
            private CGPoint FlipV(CGPoint point)
            {
                point.Y = (int)this.Frame.Height - point.Y;
                return point;
            }

            /// <summary>
            /// Lets the content view take keyboard focus. BecomeFirstResponder and
            /// ResignFirstResponder below never refuse, so focus can move onto and away from it
            /// freely.
            /// </summary>
            public override bool CanBecomeKeyView
            {
                get
                {
                    return true;
                }
            }

            public override bool BecomeFirstResponder()
            {
                return true;
            }

            public override bool ResignFirstResponder()
            {
                return true;
            }

            /// <summary>
            /// Adds ExtendContentIntoFrame.Top to the requested height before applying it, so the
            /// view reaches that far into the title bar. For example, a request of 300 with Top =
            /// 22 yields 322. The window is then told its bounds changed, and native guests are
            /// repositioned. SetCustomFrameMetrics depends on this addition.
            /// </summary>
            public override void SetFrameSize(CGSize newSize)
            {
                MacPlatform.SafeInvoke(() =>
                {
                    var macWindow = this.Window as MacWindow;
                    if (macWindow != null)
                    {
                        newSize.Height += (nfloat)macWindow.ExtendContentIntoFrame.Top;
                    }
                    base.SetFrameSize(newSize);

                    if (macWindow != null && macWindow.Interface != null)
                    {
                        macWindow.NotifyBoundsChanged();
                        macWindow.Interface.RepositionNativeGuests();
                    }
                });
            }

            /// <summary>
            /// Stops AppKit from dragging the window by its content. Caption drags are handled by
            /// hand in MouseDragged instead.
            /// </summary>
            public override bool MouseDownCanMoveWindow
            {
                get
                {
                    return false;
                }
            }

            /// <summary>
            /// Converts the click from window coordinates (a null view) into view coordinates,
            /// flips y to a top-left origin and stores the XWindow's hit-test for the later MouseUp
            /// and MouseDragged.
            /// </summary>
            public override unsafe void MouseDown(NSEvent e)
            {
                MacPlatform.SafeInvoke(() =>
                {
                    base.MouseDown(e);

                    var xWindow = (this.Window as MacWindow).IfNotNull(w => w.XWindow);
                    if (xWindow == null)
                    {
                        return;
                    }

                    var mousePoint = this.ConvertPointFromView(e.LocationInWindow, null);
                    mousePoint.Y = this.Frame.Height - mousePoint.Y;

                    this.LastMouseHitTest = xWindow.MouseHitTest(mousePoint.ToPoint32());
                });
            }

            /// <summary>
            /// A double-click whose press landed on the caption area minimizes the window. The
            /// hit-test comes from the press, not from where the button is released.
            /// </summary>
            public override void MouseUp(NSEvent e)
            {
                MacPlatform.SafeInvoke(() =>
                {
                    base.MouseUp(e);

                    if (this.LastMouseHitTest == XMouseHitTest.Caption)
                    {
                        if (e.ClickCount == 2)
                        {
                            this.Window.Miniaturize(this);
                        }
                    }
                });
            }

            /// <summary>
            /// Moves the window by the drag delta while the press was on the caption, is not part
            /// of a double-click and the window is not full screen. DeltaY is negated because event
            /// deltas grow downward while the frame origin grows upward. For example, deltas (5, 3)
            /// shift the origin by (+5, -3). Bounds are reported right after the move.
            /// </summary>
            public override void MouseDragged(NSEvent e)
            {
                MacPlatform.SafeInvoke(() =>
                {
                    base.MouseDragged(e);

                    if (this.LastMouseHitTest == XMouseHitTest.Caption)
                    {
                        bool isFullScreen = (this.Window as MacWindow).IsFullScreen();

                        if (e.ClickCount < 2 && !isFullScreen)
                        {
                            this.Window.SetFrameOrigin(this.Window.Frame.Location + new CGSize(e.DeltaX, -e.DeltaY));
                            (this.Window as MacWindow).NotifyBoundsChanged();
                        }
                    }
                });
            }

            /// <summary>
            /// Accepts drops of file names, plain strings and HTML.
            /// </summary>
            public MacContentView()
            {
                this.RegisterForDraggedTypes(new string[] { NSPasteboard.NSFilenamesType, NSPasteboard.NSStringType, NSPasteboard.NSHtmlType });
            }

            /// <summary>
            /// Shared by every drag callback. When the drag comes from a local NSDraggingSource,
            /// such as the MacDraggingSource created by DoDragDrop, the allowed operations come
            /// from its local mask, otherwise from the dragging info. The drop location is flipped
            /// with FlipV. The pasteboard is wrapped as a data store, and the Interface's answer is
            /// converted back to an NSDragOperation.
            /// </summary>
            private NSDragOperation ProcessDragEvent(XEvent evnt, NSDraggingInfo sender, XDragEffects defaultEffects)
            {
                return MacPlatform.SafeInvokeFor(() =>
                {
                    var window = this.Window as MacWindow;
                    var localDragSource = sender.DraggingSource as NSDraggingSource;
                    var allowedEffects = localDragSource != null ? localDragSource.DraggingSourceOperationMaskForLocal(true) : sender.DraggingSourceOperationMask;

                    return window.Interface.ProcessDragOverEvent(
                        evnt,
                        FlipV(sender.DraggingLocation).ToPoint32(),
                        NSEvent.CurrentModifierFlags.ToKeyModifiers(),
                        new MacPasteboardDataStore(sender.DraggingPasteboard),
                        allowedEffects.ToXDragEffects(),
                        defaultEffects
                    ).ToNSDragOperation();
                });
            }

            /// <summary>
            /// Entering and updating both send the feedback event with no default effect, and the
            /// returned operation sets the cursor AppKit shows.
            /// </summary>
            public override NSDragOperation DraggingEntered(NSDraggingInfo sender)
            {
                return MacPlatform.SafeInvokeFor(() =>
                {
                    return this.ProcessDragEvent(XVisual.DragOverFeedbackEvent, sender, XDragEffects.None);
                });
            }

            public override NSDragOperation DraggingUpdated(NSDraggingInfo sender)
            {
                return MacPlatform.SafeInvokeFor(() =>
                {
                    return this.ProcessDragEvent(XVisual.DragOverFeedbackEvent, sender, XDragEffects.None);
                });
            }

            /// <summary>
            /// Sends the leave event with no data store and no effects. Here the location is
            /// converted through XPlatform.Current.PointToWindow, not FlipV, and the return value
            /// is ignored.
            /// </summary>
            public override void DraggingExited(NSDraggingInfo sender)
            {
                MacPlatform.SafeInvoke(() =>
                {
                    var window = this.Window as MacWindow;

                    window.Interface.ProcessDragOverEvent(
                        XVisual.DragLeaveEvent,
                        XPlatform.Current.PointToWindow(window, sender.DraggingLocation.ToPoint32()),
                        NSEvent.CurrentModifierFlags.ToKeyModifiers(),
                        null, XDragEffects.None, XDragEffects.None
                    );
                });
            }

            /// <summary>
            /// Works in two steps. A feedback event first gives the operation the target accepts,
            /// then the drop event is sent with that operation as its default effects. For example,
            /// if feedback yields Copy, the drop is processed with Copy as the default. The drop
            /// succeeds when the final operation is non-zero.
            /// </summary>
            public override bool PerformDragOperation(NSDraggingInfo sender)
            {
                return MacPlatform.SafeInvokeFor(() =>
                {
                    var acceptedOperation = this.ProcessDragEvent(XVisual.DragOverFeedbackEvent, sender, XDragEffects.None);
                    var performOperation = this.ProcessDragEvent(XVisual.DragOverDroppedEvent, sender, acceptedOperation.ToXDragEffects());

                    return performOperation != 0;
                });
            }
        }

        /// <summary>
        /// Relays AppKit's drag-source callbacks for a drag started by DoDragDrop. Moves are
        /// reported to the Interface, and the end of the drag completes the task DoDragDrop
        /// returned.
        /// </summary>
        private class MacDraggingSource : NSDraggingSource
        {
            private readonly MacWindow Window;
            private readonly XDragEffects AllowedEffects;
            private readonly TaskCompletionSource<XDragEffects> CompletionSource;

            public MacDraggingSource(MacWindow window, XDragEffects allowedEffects, TaskCompletionSource<XDragEffects> completionSource)
            {
                this.Window = window;
                this.AllowedEffects = allowedEffects;
                this.CompletionSource = completionSource;
            }

            public override void DraggedImageMovedTo(NSImage image, CGPoint screenPoint)
            {
                MacPlatform.SafeInvoke(() =>
                {
                    // The screen point is flipped to a top-left origin, and each move is reported
                    // with XDragAction.Continue.
                    this.Window.Interface.ProcessDragSourceFeedbackEvent(screenPoint.FlipY().ToPoint32(), NSEvent.CurrentModifierFlags.ToKeyModifiers(), false, XDragAction.Continue);
                });
            }

            public override void DraggedImageEndedAtOperation(NSImage image, CGPoint screenPoint, NSDragOperation operation)
            {
                MacPlatform.SafeInvoke(() =>
                {
                    // Completes the DoDragDrop task with the final operation. Each DoDragDrop call
                    // creates its own source and completion source.
                    this.CompletionSource.SetResult(operation.ToXDragEffects());
                });
            }

            /// <summary>
            /// Returns the same allowed effects whether the drag stays in the application or not,
            /// because flag is not consulted.
            /// </summary>
            public override NSDragOperation DraggingSourceOperationMaskForLocal(bool flag)
            {
                return this.AllowedEffects.ToNSDragOperation();
            }
        }

        /// <summary>
        /// ORed into the style mask of every window that has a caption, with a value of 1 &lt;&lt;
        /// 8 = 256.
        /// </summary>
        private const int StyleMaskTexturedBackground = 1 << 8;
        /// <summary>
        /// Base level for overlays that are not AboveAll. GetWindowLevel raises it by one when the
        /// overlay takes no input.
        /// </summary>
        private const int PopupMenuWindowLevel = 101;

        /// <summary>
        /// The delegates passed to method_setImplementation are held in static fields so the
        /// garbage collector cannot reclaim them while native code still calls their function
        /// pointers. The Original fields keep the previous implementations so the overrides can
        /// chain to them.
        /// </summary>
        private static DrawTitleStringInDelegate DrawTitleStringInOverride;
        private static DrawTitleStringInDelegate DrawTitleStringInOriginal;
        private static DrawFrameDelegate DrawFrameOverride;
        private static DrawFrameDelegate DrawFrameOriginal;

        /// <summary>
        /// The theme last applied to the background. UpdateCurrentTheme compares it with
        /// XTheme.Current.
        /// </summary>
        private XTheme _CurrentTheme;
        /// <summary>
        /// Tells whether the active background is the one currently applied. DrawFrame also reads
        /// it to choose the title colour.
        /// </summary>
        private bool _CurrentIsActive;

        /// <summary>
        /// Pattern colours built on first use and disposed when the theme changes.
        /// </summary>
        private NSColor _ActiveBackgroundColor;
        private NSColor _InactiveBackgroundColor;

        private MacWindow.MacContentView _ContentViewReference;
        /// <summary>
        /// Only Top is used here. SetFrameSize adds it to the content height, and
        /// SetCustomFrameMetrics replaces it.
        /// </summary>
        private Padding32 ExtendContentIntoFrame;
        /// <summary>
        /// The direct subview of ContentView that contains the current first responder, or null
        /// when there is none.
        /// </summary>
        private NSView _FocusedNativeControl;
        /// <summary>
        /// Set once through the exported DisableAcceleratedScrolling. From then on, ScrollWindow
        /// returns false without copying any pixels.
        /// </summary>
        private bool AcceleratedScrollingDisabled;

        /// <summary>
        /// A 1x1 image created on the first DoDragDrop and shared by every later drag.
        /// </summary>
        private static NSImage EmptyImage;

        /// <summary>
        /// Objective-C runtime calls used by the static constructor to swap NSThemeFrame method
        /// implementations.
        /// </summary>
        [DllImport("libobjc", EntryPoint="method_setImplementation")]
        private static extern IntPtr method_setImplementation(IntPtr method, IntPtr imp);

        [DllImport("libobjc", EntryPoint="class_getInstanceMethod")]
        private static extern IntPtr class_getInstanceMethod(IntPtr cls, IntPtr sel);

        /// <summary>
        /// Set in the constructor and cleared in Dispose. Many members return early or throw once
        /// it is null.
        /// </summary>
        public XWindow XWindow
        {
            get; private set;
        }

        /// <summary>
        /// Starts as the same object as XWindow, and Dispose sets it to null. Event handlers check
        /// it before notifying.
        /// </summary>
        public IXNativeWindowInterface Interface
        {
            get; private set;
        }

        /// <summary>
        /// Maps decoration flags to a style mask. Overlays get none, which makes them borderless.
        /// Otherwise Caption adds Titled and the textured bit, MaximizeButton or Resizeable adds
        /// Resizable, MinimizeButton adds Miniaturizable, and Closable is always added. For
        /// example, Caption|MinimizeButton gives Titled|256|Miniaturizable|Closable.
        /// </summary>
        public static MacWindow Create(XWindow window)
        {
            var styleMasks = (NSWindowStyle)0;

            if (window is XOverlay)
            {
                styleMasks = (NSWindowStyle)0;
            }
            else
            {
                if ((window.Decorations & XWindowDecorations.Caption) == XWindowDecorations.Caption)
                {
                    styleMasks |= NSWindowStyle.Titled | (NSWindowStyle)StyleMaskTexturedBackground;
                }

                if ((window.Decorations & XWindowDecorations.MaximizeButton) == XWindowDecorations.MaximizeButton)
                {
                    styleMasks |= NSWindowStyle.Resizable;
                }

                if ((window.Decorations & XWindowDecorations.MinimizeButton) == XWindowDecorations.MinimizeButton)
                {
                    styleMasks |= NSWindowStyle.Miniaturizable;
                }

                if ((window.Decorations & XWindowDecorations.Resizeable) == XWindowDecorations.Resizeable)
                {
                    styleMasks |= NSWindowStyle.Resizable;
                }

                styleMasks |= NSWindowStyle.Closable;
            }

            return new MacWindow(window, styleMasks);
        }

        /// <summary>
        /// Creates the window with an empty frame, buffered backing and deferred creation. Later
        /// code, such as Show and SetBounds, gives it a size.
        /// </summary>
        private MacWindow(XWindow window, NSWindowStyle styleMasks)
            : base(CGRect.Empty, styleMasks, NSBackingStore.Buffered, true)
        {
            this.DidMove += MacPlatform.SafeEventHandler(this.CocoaWindow_DidMove);
            this.DidResize += MacPlatform.SafeEventHandler(this.CocoaWindow_DidResize);

            // Closing proceeds when there is no Interface or when NotifyClosing returns false.
            this.WindowShouldClose = (sender) =>
            {
                return MacPlatform.SafeInvokeFor(() =>
                {
                    return this.Interface == null || !this.Interface.NotifyClosing();
                });
            };
            
            this.XWindow = window;
            this.Interface = window;
            // ContentView is assigned before the back-reference is set. A draw in between finds
            // _WindowReference null and uses base drawing.
            this.ContentView = this._ContentViewReference = new MacWindow.MacContentView();

            this.AcceptsMouseMovedEvents = true;
            // Keeps AppKit from releasing the window on close. Its lifetime ends through OrderOut,
            // which calls Dispose.
            this.ReleasedWhenClosed = false;
            this._ContentViewReference._WindowReference = this;
            
            // Overlays are transparent and sit at the level from GetWindowLevel. When InputKind is
            // None they ignore mouse events, so clicks reach whatever lies below.
            if (window is XOverlay)
            {
                this.IsOpaque = false;
                this.BackgroundColor = NSColor.Clear;
                this.Level = GetWindowLevel(window);
                if (window.InputKind == XWindowInputKind.None)
                {
                    this.IgnoresMouseEvents = true;
                }
            }
            else
            {
                // The RespondsToSelector check avoids sending setTitleVisibility: to a window that
                // does not implement it. The hidden native title leaves the title text to
                // DrawFrame.
                if (this.RespondsToSelector(new Selector("setTitleVisibility:")))
                {
                    this.TitleVisibility = NSWindowTitleVisibility.Hidden;
                }
            }

            // Goes through the MakeFirstResponder override. The content view's superview is not
            // ContentView, so the upward search finds no guest and the focused guest is set to
            // null.
            this.MakeFirstResponder(this.ContentView);

            // Live resizing and the start of a move are reported here. The end of a move is
            // reported in CocoaWindow_DidMove.
            this.WillStartLiveResize += MacPlatform.SafeEventHandler((a, b) =>
            {
                if (this.Interface != null)
                {
                    this.Interface.NotifyIsResizingChanged(true);
                }
            });

            this.DidEndLiveResize += MacPlatform.SafeEventHandler((a, b) =>
            {
                if (this.Interface != null)
                {
                    this.Interface.NotifyIsResizingChanged(false);
                }
            });

            this.WillMove += MacPlatform.SafeEventHandler((a, b) =>
            {
                if (this.Interface != null)
                {
                    this.Interface.NotifyIsMovingChanged(true);
                }
            });

            // Miniaturize and deminiaturize go through NotifyBoundsChanged, which reports a change
            // in minimized state even when the bounds stay the same.
            this.DidMiniaturize += MacPlatform.SafeEventHandler((s, e) =>
            {
                this.NotifyBoundsChanged();
            });

            this.DidDeminiaturize += MacPlatform.SafeEventHandler((s, e) =>
            {
                this.NotifyBoundsChanged();
            });

            // FullScreenCapable takes precedence. A window carrying both flags only becomes a
            // primary full-screen window.
            if ((window.Decorations & XWindowDecorations.FullScreenCapable) == XWindowDecorations.FullScreenCapable)
            {
                this.CollectionBehavior |= NSWindowCollectionBehavior.FullScreenPrimary;
            }
            else if ((window.Decorations & XWindowDecorations.FullScreenAuxiliary) == XWindowDecorations.FullScreenAuxiliary)
            {
                this.CollectionBehavior |= NSWindowCollectionBehavior.FullScreenAuxiliary;
            }

            this.DidEnterFullScreen += MacPlatform.SafeEventHandler(this.MacWindow_DidEnterFullScreen);
            this.DidExitFullScreen += MacPlatform.SafeEventHandler(this.MacWindow_DidExitFullScreen);
        }

        /// <summary>
        /// Dialogs stay at the normal level and AboveAll overlays go to the screen-saver level.
        /// Other windows get 101, or 102 when they take no input.
        /// </summary>
        public static NSWindowLevel GetWindowLevel(XWindow window)
        {
            Require.NotNull(window, "window");

            if (window is XDialog)
            {
                return NSWindowLevel.Normal;
            }

            var xOverlay = window as XOverlay;
            if (xOverlay != null && xOverlay.AboveAll)
            {
                return NSWindowLevel.ScreenSaver;
            }

            return (NSWindowLevel)(PopupMenuWindowLevel + ((window.InputKind == XWindowInputKind.None) ? 1 : 0));
        }

        /// <summary>
        /// Runs once, before the first use of MacWindow. When NSThemeFrame provides both
        /// _drawTitleStringIn:withColor: and drawFrame:, their implementations are replaced by the
        /// managed ones, and the previous ones are kept for chaining. When either is missing,
        /// nothing is swapped. The swap affects every NSThemeFrame in the process, so both
        /// overrides check whether the frame belongs to a MacWindow.
        /// </summary>
        static MacWindow()
        {
            IntPtr cls = Class.GetHandle("NSThemeFrame");
            if (cls != IntPtr.Zero)
            {
                IntPtr drawTitleStringInSelector = Selector.GetHandle("_drawTitleStringIn:withColor:");
                var drawTitleStringInMethodInfo = MacWindow.class_getInstanceMethod(cls, drawTitleStringInSelector);
                IntPtr drawFrameSelector = Selector.GetHandle("drawFrame:");
                var drawFrameMethodInfo = MacWindow.class_getInstanceMethod(cls, drawFrameSelector);
                if (drawTitleStringInMethodInfo != IntPtr.Zero && drawFrameMethodInfo != IntPtr.Zero)
                {
                    DrawTitleStringInOverride = DrawTitleStringIn;
                    // method_setImplementation returns the implementation it replaced, which is
                    // turned back into a delegate so it can still be called.
                    var funcDrawTitleStringIn = Marshal.GetDelegateForFunctionPointer(MacWindow.method_setImplementation(drawTitleStringInMethodInfo, Marshal.GetFunctionPointerForDelegate(DrawTitleStringInOverride)), typeof(DrawTitleStringInDelegate));
                    DrawTitleStringInOriginal = (DrawTitleStringInDelegate)funcDrawTitleStringIn;

                    DrawFrameOverride = DrawFrame;
                    var funcDrawFrame = Marshal.GetDelegateForFunctionPointer(MacWindow.method_setImplementation(drawFrameMethodInfo, Marshal.GetFunctionPointerForDelegate(DrawFrameOverride)), typeof(DrawFrameDelegate));
                    DrawFrameOriginal = (DrawFrameDelegate)funcDrawFrame;
                }
            }
        }

        /// <summary>
        /// Suppresses native title drawing for MacWindow frames, because DrawFrame draws their
        /// title. Other windows keep the original behaviour.
        /// </summary>
        private static void DrawTitleStringIn(IntPtr view, IntPtr sel, CGRect rect, IntPtr color)
        {
            var nativeView = Runtime.GetNSObject<NSView>(view);
            var window = nativeView.IfNotNull(v => v.Window) as MacWindow;

            if (window == null)
            {
                DrawTitleStringInOriginal(view, sel, rect, color);
            }
        }

        /// <summary>
        /// These signatures mirror an Objective-C method implementation: the receiver, the
        /// selector, then the method's own arguments.
        /// </summary>
        private delegate void DrawTitleStringInDelegate(IntPtr self, IntPtr sel, CGRect rect, IntPtr clr);

        private delegate void DrawFrameDelegate(IntPtr view, IntPtr sel, CGRect rect);

        /// <summary>
        /// Draws the standard frame first, then, for MacWindows only, centres the title over the
        /// title bar. The bar height is the frame height minus the content height. For example, 422
        /// - 400 = 22. If the content has been extended over the bar, the result is 0 and no title
        /// is drawn.
        /// </summary>
        private static void DrawFrame(IntPtr view, IntPtr sel, CGRect rect)
        {
            DrawFrameOriginal(view, sel, rect);

            var nativeView = Runtime.GetNSObject<NSView>(view);

            var window = nativeView.IfNotNull(v => v.Window) as MacWindow;

            if (window == null)
                return;

            float frameH = (float)window.Frame.Height;
            float titleH = frameH - (float)window.ContentView.Frame.Height;

            if (titleH > 0f && window.Title.Length > 0)
            {
                var attributes = new NSStringAttributes();
                // One of four colours, chosen by dark or light theme and active or inactive state.
                attributes.ForegroundColor = CairoTheme.Dark ? (window._CurrentIsActive ? NSColor.FromDeviceWhite(0.9375f, 1) : NSColor.LightGray) : (window._CurrentIsActive ? NSColor.FromDeviceWhite(0.1875f, 1) : NSColor.Gray);
                // A size of 0 asks AppKit for the default title bar font size.
                attributes.Font = NSFont.TitleBarFontOfSize(0);
                attributes.ParagraphStyle = new NSMutableParagraphStyle() { Alignment = NSTextAlignment.Center };

                var drawingText = new NSAttributedString(window.Title, attributes);
                var textSize = drawingText.Size;
                // With a bar of 22 and text 16 high, this gives (int)(16 + 3 + 0.5) = 19. The rect
                // starts at the bar's bottom edge, so its top sits 3 points below the frame top,
                // splitting the 6 spare points evenly.
                var actualTitleH = (int)(textSize.Height + (titleH - textSize.Height) / 2 + 0.5);
                drawingText.DrawInRect(new CGRect(0, frameH - titleH, window.Frame.Width, actualTitleH));
            }
        }

        /// <summary>
        /// Acts only for XDialog windows. A theme change drops both cached colours. The active
        /// state is compared only when the theme did not change in the same call, so a theme change
        /// defers the active check to the next call. Active means the application is active and
        /// this is its main window. On any change, the background switches and a Display is queued
        /// through the event loop. When this runs from DrawRect, the redraw therefore happens after
        /// the current draw.
        /// </summary>
        private void UpdateCurrentTheme()
        {
            if (this.Interface is XDialog)
            {
                bool changedTheme = false;
                if (this._CurrentTheme != XTheme.Current)
                {
                    this._CurrentTheme = XTheme.Current;

                    if (this._ActiveBackgroundColor != null)
                    {
                        this._ActiveBackgroundColor.Dispose();
                        this._ActiveBackgroundColor = null;
                    }

                    if (this._InactiveBackgroundColor != null)
                    {
                        this._InactiveBackgroundColor.Dispose();
                        this._InactiveBackgroundColor = null;
                    }

                    changedTheme = true;
                }
                else
                {
                    if ((NSApplication.SharedApplication.Active && this.IsMainWindow) != this._CurrentIsActive)
                    {
                        this._CurrentIsActive = !this._CurrentIsActive;
                        changedTheme = true;
                    }
                }

                if (changedTheme)
                {
                    this.BackgroundColor = this._CurrentIsActive ? this.ActiveBackgroundColor : this.InactiveBackgroundColor;
                    XEventLoop.Current.ScheduleCallback(this.Display);
                }
            }
        }

        public NSColor ActiveBackgroundColor
        {
            get
            {
                // Built from CairoTheme.Dark at first use and cached until UpdateCurrentTheme
                // clears it. The inactive variant below works the same way.
                return this._ActiveBackgroundColor ?? (this._ActiveBackgroundColor = this.CreateGradientImage((bool)CairoTheme.Dark, true));
            }
        }

        public NSColor InactiveBackgroundColor
        {
            get
            {
                return this._InactiveBackgroundColor ?? (this._InactiveBackgroundColor = this.CreateGradientImage((bool)CairoTheme.Dark, false));
            }
        }

        /// <summary>
        /// Paints a 1x1200 image to use as a pattern colour, 1 point wide so it tiles horizontally.
        /// The title bar height is measured from the current frame. In the image's bottom-up
        /// coordinates, the top titleH points get a vertical gradient, a 1-point line marks the
        /// bar's bottom edge unless the content area is transparent, and the rest is filled with
        /// the top colour. For example, with a bar of 22 the gradient covers y 1178 to 1200, the
        /// line covers 1178 to 1179 and the fill covers 0 to 1178.
        /// </summary>
        private NSColor CreateGradientImage(bool darkTheme, bool activated)
        {
            var img = new NSImage(new CGSize(1, 1200));
            img.LockFocus();

            const int gradH = 1200;

            nfloat titleH = this.Frame.Height - this.ContentView.Frame.Height;
            float titleTopLight = darkTheme ? (activated ? 0.359375f : 0.3203125f) : (activated ? 0.9375f : 0.9375f);
            float titleBottomLight = darkTheme ? (activated ? 0.28125f : 0.25f) : (activated ? 0.875f : 0.921875f);
            float titleTopLight2 = darkTheme ? (activated ? 0.09375f : 0.1875f) : (activated ? 0.75f : 0.828125f);

            var topColor = NSColor.FromDeviceWhite(titleTopLight, 1.0f);
            var bottomColor = NSColor.FromDeviceWhite(titleBottomLight, 1.0f);
            NSColor titleLine2Color = NSColor.FromDeviceWhite(titleTopLight2, 1.0f);

            var gradient = new NSGradient(bottomColor, topColor);
            gradient.DrawInRect(new CGRect(0, gradH - titleH, 1, titleH), 90.0f);
            gradient.Dispose();

            int titleLine2 = this.XWindow.IfNotNull(d => (d.Decorations & XWindowDecorations.TransparentContentArea) == 0) ? 1 : 0;
            if (titleLine2 > 0)
            {
                titleLine2Color.Set();
                NSBezierPath.FillRect(new CGRect(0, gradH - titleH, 1, titleLine2));
            }

            topColor.Set();
            NSBezierPath.FillRect(new CGRect(0, 0, 1, gradH - titleH));

            topColor.Dispose();
            bottomColor.Dispose();
            titleLine2Color.Dispose();

            img.UnlockFocus();
            return NSColor.FromPatternImage(img);
        }

        /// <summary>
        /// Reports activation before AppKit makes the window key. ResignKeyWindow below reports
        /// deactivation in the same order.
        /// </summary>
        public override void BecomeKeyWindow()
        {
            MacPlatform.SafeInvoke(() =>
            {
                if (this.Interface != null)
                {
                    this.Interface.NotifyIsActivatedChanged(true);
                }

                base.BecomeKeyWindow();
            });
        }

        /// <summary>
        /// Only dialogs without child windows can become key. A parent stays inactive while
        /// ShowModal keeps a child attached to it, and overlays never take key status.
        /// </summary>
        public override bool CanBecomeKeyWindow
        {
            get
            {
                return this.ChildWindows.IsNullOrEmpty() && this.XWindow is XDialog;
            }
        }

        public override void ResignKeyWindow()
        {
            MacPlatform.SafeInvoke(() =>
            {
                if (this.Interface != null)
                {
                    this.Interface.NotifyIsActivatedChanged(false);
                }

                base.ResignKeyWindow();
            });
        }
        
        /// <summary>
        /// Reports the new bounds, then ends the moving state that WillMove started.
        /// </summary>
        private void CocoaWindow_DidMove(object sender, EventArgs e)
        {
            this.NotifyBoundsChanged();
            if (this.Interface != null)
            {
                this.Interface.NotifyIsMovingChanged(false);
            }
        }

        private void CocoaWindow_DidResize(object sender, EventArgs e)
        {
            this.NotifyBoundsChanged();
        }

        /// <summary>
        /// Computes the content rectangle in top-left screen coordinates and reports it when the
        /// rectangle or the minimized state differs from what XWindow holds. The window's base
        /// origin converted to the screen is its bottom-left corner. For example, with a primary
        /// screen 900 high, a window bottom at 100 and content 400 high, the content top is 900 -
        /// (100 + 400) = 400. The reported state puts Minimized before Maximized before Normal.
        /// </summary>
        private void NotifyBoundsChanged()
        {
            Require.NotNull(this._ContentViewReference, "_ContentViewReference");
            Require.NotNull(XScreen.Primary, "XScreen.Primary");

            if (this.XWindow == null || this.Interface == null)
            {
                return;
            }

            var location = this.ConvertBaseToScreen(CGPoint.Empty);
            var contentViewFrame = this._ContentViewReference.Frame;

            var clientBounds = new CGRect(
                location.X,
                XScreen.Primary.Bounds.Height - (location.Y + contentViewFrame.Height),
                contentViewFrame.Width,
                contentViewFrame.Height
            ).ToRect32();

            if (this.XWindow.OffsetBounds != clientBounds ||
                this.IsMiniaturized != (this.XWindow.WindowState == XWindowState.Minimized))
            {
                var newState = this.IsMiniaturized ? XWindowState.Minimized : (this.IsZoomed ? XWindowState.Maximized : XWindowState.Normal);
                this.Interface.NotifyBoundsChanged(clientBounds.X, clientBounds.Y, clientBounds.Width, clientBounds.Height, newState);
                if (newState == XWindowState.Minimized)
                {
                    // A left button XWindow still records as pressed gets a synthetic release when
                    // the window minimizes.
                    this.ReleaseLeftMouseButton();
                }
            }
        }

        /// <summary>
        /// Sends a mouse-up at the current mouse position, translated to the screen, when XWindow
        /// records the left button as pressed. Minimizing and entering full screen call this so the
        /// press does not stay recorded.
        /// </summary>
        private void ReleaseLeftMouseButton()
        {
            if (this.XWindow != null && (XWindow.PressedMouseButtons & XMouseButtons.Left) == XMouseButtons.Left)
            {
                MacPlatform.SafeSendMouseEvent(XVisual.MouseUpEvent, this.XWindow.Translate(XTranslation.WindowToScreen, this.XWindow.MousePosition), XMouseButtons.Left, Point32.Empty);
            }
        }

        /// <summary>
        /// Notifies the Interface that the window closed, ends the application's modal loop for a
        /// modal dialog, and then disposes this object. Any use afterwards meets a null XWindow and
        /// Interface.
        /// </summary>
        public override void OrderOut(NSObject sender)
        {
            MacPlatform.SafeInvoke(() =>
            {
                base.OrderOut(sender);
                if (this.Interface != null)
                {
                    this.Interface.NotifyClosed();
                    if (this.Interface is XDialog && ((XDialog)this.Interface).IsModal)
                    {
                        NSApplication.SharedApplication.StopModal();
                    }
                }
                this.Dispose();
            });
        }

        /// <summary>
        /// References are cleared before the base dispose, so callbacks that still arrive find null
        /// and skip their notifications.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.XWindow = null;
            this.Interface = null;

            base.Dispose(disposing);
        }

        private bool IsFullScreen()
        {
            return (this.StyleMask & NSWindowStyle.FullScreenWindow) == NSWindowStyle.FullScreenWindow;
        }

        /// <summary>
        /// Finds which modifier changed by comparing the new flags with XWindow.KeyModifiers,
        /// checking Meta, Alt, Option and Control in that order. The first difference decides the
        /// key, and Meta is reported as Key.RWin. A release is detected by numeric comparison,
        /// because dropping one flag always lowers the value. For example, Control|Meta going to
        /// Control sends a key-up for RWin. Any other change sends Key.None. The base handler runs
        /// in every case.
        /// </summary>
        public override void FlagsChanged(NSEvent e)
        {
            if (this.XWindow != null)
            {
                var newModifiers = e.ModifierFlags.ToKeyModifiers();
                var releasingModifier = newModifiers < XWindow.KeyModifiers;
                var modifierChanged = Key.None;

                if ((newModifiers & KeyModifiers.Meta) != (XWindow.KeyModifiers & KeyModifiers.Meta))
                {
                    modifierChanged = Key.RWin;
                }
                else if ((newModifiers & KeyModifiers.Alt) != (XWindow.KeyModifiers & KeyModifiers.Alt))
                {
                    modifierChanged = Key.Alt;
                }
                else if ((newModifiers & KeyModifiers.Option) != (XWindow.KeyModifiers & KeyModifiers.Option))
                {
                    modifierChanged = Key.Option;
                }
                else if ((newModifiers & KeyModifiers.Control) != (XWindow.KeyModifiers & KeyModifiers.Control))
                {
                    modifierChanged = Key.Control;
                }

                if (releasingModifier)
                {
                    MacPlatform.SafeSendKeyUpEvent(modifierChanged, newModifiers);
                }
                else
                {
                    MacPlatform.SafeSendKeyDownEvent(modifierChanged, newModifiers, '\0', false);
                }
            }

            base.FlagsChanged(e);
        }

        /// <summary>
        /// Routes key events to the platform before AppKit sees them. Control and private-use
        /// characters become '\0', which covers AppKit's function-key characters. Without Shift the
        /// character is lower-cased. With Control alone, a letter key gets its letter back, for
        /// example Control+C gives 'a' + 2 = 'c'. A handled event stops here. An unmodified Escape
        /// stops here even when unhandled. The last argument is true only for non-repeated presses.
        /// </summary>
        public override void SendEvent(NSEvent e)
        {
            if (e.Type == NSEventType.KeyDown)
            {
                string chars = e.Characters;
                char ch;
                if (chars == null || chars.Length == 0)
                {
                    ch = '\0';
                }
                else
                {
                    var category = char.GetUnicodeCategory(chars[0]);
                    if (category == System.Globalization.UnicodeCategory.PrivateUse || category == System.Globalization.UnicodeCategory.Control)
                    {
                        ch = '\0';
                    }
                    else if ((e.ModifierFlags & NSEventModifierMask.ShiftKeyMask) == 0)
                    {
                        ch = chars.ToLower()[0];
                    }
                    else
                    {
                        ch = chars[0];
                    }
                }
                var key = e.KeyCode.ToXKey();
                var modifiers = e.ModifierFlags.ToKeyModifiers();
                if (modifiers == KeyModifiers.Control && key >= Key.A && key <= Key.Z)
                {
                    ch = (char)('a' + ((int)key - (int)Key.A));
                }
                if (MacPlatform.SafeSendKeyDownEvent(key, modifiers, ch, !e.IsARepeat))
                {
                    return;
                }
                else if (key == Key.Escape && modifiers == KeyModifiers.None)
                {
                    return;
                }
            }
            else if (e.Type == NSEventType.KeyUp)
            {
                if (MacPlatform.SafeSendKeyUpEvent(e.KeyCode.ToXKey(), e.ModifierFlags.ToKeyModifiers()))
                {
                    return;
                }
            }
            base.SendEvent(e);
        }

        /// <summary>
        /// Null send or return types are replaced with empty strings before AppKit sees them.
        /// </summary>
        public override NSObject ValidRequestorForSendType(string sendType, string returnType)
        {
            return base.ValidRequestorForSendType(sendType ?? "", returnType ?? "");
        }

        /// <summary>
        /// Skips the base behaviour, a system beep, for key events that no responder handled. Other
        /// unhandled selectors still reach the base.
        /// </summary>
        public override void NoResponderFor(Selector eventSelector)
        {
            if (eventSelector.Handle != Selector.GetHandle("keyDown:") && eventSelector.Handle != Selector.GetHandle("keyUp:"))
            {
                base.NoResponderFor(eventSelector);
            }
        }

        /// <summary>
        /// A null title becomes empty. SetBounds and DrawFrame both check whether the title is
        /// empty.
        /// </summary>
        public void SetTitle(string title)
        {
            this.Title = title ?? "";
        }

        /// <summary>
        /// Only extendContentIntoFrame is used. For example, going from a top of 0 to 22 with
        /// 400-high content resizes to 400, which SetFrameSize turns into 422. Going back to 0
        /// gives 422 - 22 = 400, then 400 + 0.
        /// </summary>
        void IXNativeDialog.SetCustomFrameMetrics(Padding32 extendFrameIntoContent, Padding32 extendContentIntoFrame)
        {
            var previousTop = this.ExtendContentIntoFrame.Top;
            this.ExtendContentIntoFrame = extendContentIntoFrame;
            // Reapplying the current size without the previous top runs SetFrameSize, which adds
            // the new top extension.
            var currentSize = this.ContentView.Frame.Size;
            currentSize.Height -= (nfloat)previousTop;
            this.ContentView.SetFrameSize(currentSize);
        }

        /// <summary>
        /// Refreshes the background before the window first appears. A window with a modal parent
        /// goes through ShowModal. Otherwise, windows with a DocWindow get document animation, and
        /// the window is shown with or without becoming key.
        /// </summary>
        void IXNativeDialog.Show(IXNativeDialog modalParent, bool activate)
        {
            this.UpdateCurrentTheme();

            if (modalParent == null)
            {
                if ((this.XWindow as XDialog).IfNotNull(d => d.DocWindow) != null && this.RespondsToSelector(new Selector("setAnimationBehavior:")))
                {
                    this.AnimationBehavior = NSWindowAnimationBehavior.DocumentWindow;
                }

                if (activate)
                {
                    this.MakeKeyAndOrderFront(null);
                }
                else
                {
                    this.OrderFront(null);
                }
            }
            else
            {
                ShowModal(this, modalParent as NSWindow, false);
            }
        }

        /// <summary>
        /// A dialog that starts full screen is sized to its ScreenBounds instead of being centred.
        /// </summary>
        public override void Center()
        {
            var xDialog = this.Interface as XDialog;
            if (xDialog != null && xDialog.GetStartPosition() == XWindowStartPosition.Fullscreen)
            {
                SetBounds(xDialog.ScreenBounds);
                return;
            }

            base.Center();
        }

        /// <summary>
        /// The sheet branch blocks inside RunModalForWindow until the modal loop stops, then ends
        /// the sheet. The other branch returns 0 at once. It gives an alert animation when the
        /// first subview is an XAlertView, centres the window, attaches it above its parent as a
        /// child window and makes it key.
        /// </summary>
        private static int ShowModal(MacWindow modalWindow, NSWindow forParent, bool asSheet)
        {
            NSApplication app = NSApplication.SharedApplication;
            int result = 0;
            if (asSheet)
            {
                app.BeginSheet(modalWindow, forParent, null, null, IntPtr.Zero);
                result = (int)app.RunModalForWindow(modalWindow);
                app.EndSheet(modalWindow);
            }
            else
            {
                if ((modalWindow.XWindow as XDialog).IfNotNull(d => d.Subviews.FirstOrDefault() is XAlertView) && modalWindow.RespondsToSelector(new Selector("setAnimationBehavior:")))
                {
                    modalWindow.AnimationBehavior = NSWindowAnimationBehavior.AlertPanel;
                }

                modalWindow.Center();
                forParent.AddChildWindow(modalWindow, NSWindowOrderingMode.Above);
                modalWindow.MakeKeyAndOrderFront(forParent);
            }
            return result;
        }

        /// <summary>
        /// Throws for anything that is not an NSView. Hiding removes the view from its superview.
        /// Showing moves the view under ContentView when needed, then converts the top-left bounds
        /// to AppKit coordinates using the content view's bounds.
        /// </summary>
        public void UpdateNativeControl(object nativeControl, bool visible, Rect32 bounds)
        {
            NSView nsView = nativeControl as NSView;
            if (nsView == null)
            {
                throw new ArgumentException("nativeControl");
            }

            if (!visible)
            {
                if (nsView.Superview != null)
                {
                    nsView.RemoveFromSuperview();
                }
            }
            else
            {
                var parentView = nsView.Superview;
                if (parentView != this.ContentView)
                {
                    if (parentView != null)
                    {
                        nsView.RemoveFromSuperview();
                    }
                    this.ContentView.AddSubview(nsView);
                }

                nsView.Frame = bounds.ToCGRect().FlipY(this.ContentView.Bounds);
            }
        }

        /// <summary>
        /// Unfocusing hands first responder back to ContentView. Both paths go through the
        /// MakeFirstResponder override, which updates the focused guest.
        /// </summary>
        public void FocusNativeControl(object nativeControl, bool focus)
        {
            NSView nsView = nativeControl as NSView;
            if (nsView == null)
            {
                throw new ArgumentException("nativeControl");
            }

            if (focus)
            {
                MakeFirstResponder(nsView);
            }
            else
            {
                MakeFirstResponder(ContentView);
            }
        }

        /// <summary>
        /// When the focused guest changes, the previous guest's SubviewsResignedFirstResponder is
        /// called through reflection, if its managed type declares a public parameterless method of
        /// that name.
        /// </summary>
        private void SetFocusedNativeGuest(NSView nativeGuest)
        {
            if (this._FocusedNativeControl != nativeGuest)
            {
                if (this._FocusedNativeControl != null)
                {
                    var method = this._FocusedNativeControl.GetType().GetMethod("SubviewsResignedFirstResponder", new Type[0]);
                    if (method != null)
                    {
                        method.Invoke(this._FocusedNativeControl, null);
                    }
                }

                this._FocusedNativeControl = nativeGuest;
            }
        }

        /// <summary>
        /// After AppKit accepts the responder, walks up its superviews to the ancestor that is a
        /// direct child of ContentView. That ancestor becomes the focused guest and is reported to
        /// the Interface. For example, a text field inside a scroll view inside a guest reports the
        /// guest. A responder outside any guest clears the focused guest, and a refusal returns
        /// false without any change.
        /// </summary>
        public override bool MakeFirstResponder(NSResponder responder)
        {
            return MacPlatform.SafeInvokeFor(() =>
            {
                if (base.MakeFirstResponder(responder))
                {
                    if (responder is NSView && this.Interface != null)
                    {
                        var search = responder as NSView;
                        while (search != null)
                        {
                            var parentView = search.Superview;
                            if (parentView == this.ContentView)
                            {
                                this.SetFocusedNativeGuest(search);
                                this.Interface.NotifyNativeGuestFocused(search);
                                return true;
                            }
                            search = parentView;
                        }
                    }

                    this.SetFocusedNativeGuest(null);
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Releases any left button XWindow still records as pressed before reporting full screen.
        /// </summary>
        private void MacWindow_DidEnterFullScreen(object sender, EventArgs e)
        {
            this.ReleaseLeftMouseButton();

            if (this.Interface != null)
            {
                this.Interface.NotifyIsFullScreenChanged(true);
            }
        }

        private void MacWindow_DidExitFullScreen(object sender, EventArgs e)
        {
            if (this.Interface != null)
            {
                this.Interface.NotifyIsFullScreenChanged(false);
            }
        }

        /// <summary>
        /// Forwards to NSWindow's toggle, with this window as the sender.
        /// </summary>
        public void ToggleFullScreen()
        {
            this.ToggleFullScreen(this);
        }

        /// <summary>
        /// Throws once the native handle is gone or Dispose has cleared XWindow. The message
        /// includes the title and the flipped frame.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (this.Handle == IntPtr.Zero || this.XWindow == null)
            {
                throw new ObjectDisposedException("MacWindow already disposed for '" + this.Title + "', Bounds=" + this.Frame.FlipY().ToRect32());
            }
        }

        /// <summary>
        /// Takes content bounds in top-left screen coordinates. When the title is not empty, Top is
        /// lowered by the title bar height, for example from 100 to 78 for a 22-point bar, so the
        /// frame includes the bar. The rectangle is then flipped to AppKit coordinates and applied
        /// with a redraw.
        /// </summary>
        public void SetBounds(Rect32 bounds)
        {
            this.EnsureNotDisposed();

            if (!string.IsNullOrEmpty(this.Title))
            {
                int titleBarHeight = (int)(this.ContentView.Superview.Bounds.Height - this.ContentView.Bounds.Height);
                bounds.Top -= titleBarHeight;
            }

            this.SetFrame(bounds.ToCGRect().FlipY(), true);
        }

        /// <summary>
        /// Only the top extent is non-zero, for example 422 - 400 = 22. It drops to 0 when the
        /// content covers the title bar.
        /// </summary>
        public Padding32 EdgeExtents
        {
            get
            {
                return new Padding32(0, (int)(this.Frame.Height - this.ContentView.Frame.Height), 0, 0);
            }
        }

        /// <summary>
        /// Returns false only while accelerated scrolling is disabled. Rectangles are flipped to
        /// AppKit coordinates and the vertical offset is negated. Only pixels whose source and
        /// destination both lie in the clip are copied. For example, with scroll and clip
        /// (0,0,100,100) and offset (0,10): shifting gives (0,10,100,100), clipping gives
        /// (0,10,100,90), shifting back gives (0,0,100,90). Pending invalid areas move with the
        /// pixels, and the uncovered strip (0,0,100,10) is invalidated.
        /// </summary>
        public bool ScrollWindow(Rect32 scroll, Point32 offset, Rect32 clip)
        {
            if (AcceleratedScrollingDisabled)
                return false;

            scroll = scroll.ToCGRect().FlipY(this._ContentViewReference.Bounds).ToRect32();
            offset = new Point32(offset.X, -offset.Y);
            clip = clip.ToCGRect().FlipY(this._ContentViewReference.Bounds).ToRect32();

            Rect32 scrolledPaintArea;
            {
                var scrolledArea = scroll.OffsetCopy(offset).IntersectCopy(clip).OffsetCopy(-offset);
                scrolledPaintArea = scrolledArea.IntersectCopy(clip);
            }
            if (scrolledPaintArea.HasArea)
            {
                this.ContentView.ScrollRect(scrolledPaintArea.ToCGRect(), new CGSize(offset.X, offset.Y));
                this.ContentView.TranslateRectsNeedingDisplay(scrolledPaintArea.ToCGRect(), new CGSize(offset.X, offset.Y));

                foreach (var region in new Region32(scroll).And(clip).Not(scrolledPaintArea.OffsetCopy(offset)).EnumRectangles())
                {
                    this.ContentView.SetNeedsDisplayInRect(region.ToCGRect());
                }
            }

            return true;
        }

        /// <summary>
        /// Exported to Objective-C so it can be invoked by selector.
        /// </summary>
        [Export("disableAcceleratedScrolling")]
        public void DisableAcceleratedScrolling()
        {
            this.AcceleratedScrollingDisabled = true;
        }

        /// <summary>
        /// Ignores empty rectangles and released native handles, then flips the rectangle into the
        /// content view's coordinates before invalidating it.
        /// </summary>
        public void RequestRepaint(Rect32 invalidRect)
        {
            if (this._ContentViewReference.Handle != IntPtr.Zero && this.Handle != IntPtr.Zero && invalidRect.HasArea)
            {
                this._ContentViewReference.SetNeedsDisplayInRect(invalidRect.ToCGRect().FlipY(this._ContentViewReference.Bounds));
            }
        }

        /// <summary>
        /// Draws any pending invalid areas immediately instead of waiting for the next display
        /// cycle.
        /// </summary>
        public void RepaintNow()
        {
            this.DisplayIfNeeded();
        }

        /// <summary>
        /// OrderOut disposes this object, so the native handle is retained until the call returns.
        /// Detaching from the parent first lets the parent become key again, since
        /// CanBecomeKeyWindow requires it to have no children.
        /// </summary>
        public void Hide()
        {
            this.EnsureNotDisposed();

            var handle = this.Handle;
            CFType.Retain(handle);

            if (this.ParentWindow != null)
            {
                this.ParentWindow.RemoveChildWindow(this);
            }

            this.OrderOut(this);

            CFType.Release(handle);
        }

        /// <summary>
        /// Zoom is a toggle, so it only runs when the current zoom state differs from the requested
        /// one. Normal un-zooms a zoomed window, otherwise it restores a minimized one. Other
        /// states are not handled.
        /// </summary>
        void IXNativeDialog.SetWindowState(XWindowState windowState)
        {
            switch (windowState)
            {
                case XWindowState.Maximized:
                    if (!this.IsZoomed)
                    {
                        this.Zoom(this);
                    }
                    break;
                case XWindowState.Normal:
                    if (this.IsZoomed)
                    {
                        this.Zoom(this);
                    }
                    else if (this.IsMiniaturized)
                    {
                        this.Deminiaturize(this);
                    }
                    break;
                case XWindowState.Minimized:
                    this.Miniaturize(this);
                    break;
            }
        }

        /// <summary>
        /// Sets opacity and bounds, recomputes the level from XWindow and brings the window to the
        /// front without making it key.
        /// </summary>
        public void Show(IXNativeWindow parent, Rect32 bounds, byte opacity)
        {
            this.EnsureNotDisposed();

            this.SetBounds(bounds, opacity);
            this.Level = GetWindowLevel(this.XWindow);
            this.OrderFront(null);
        }

        public void SetBounds(Rect32 bounds, byte opacity)
        {
            this.EnsureNotDisposed();

            this.SetOpacity(opacity);
            this.SetBounds(bounds);
        }

        public void SetOpacity(byte opacity)
        {
            this.EnsureNotDisposed();
            // Maps 0 to 255 onto an alpha of 0 to 1. For example, 128 gives about 0.502.
            this.AlphaValue = (float)opacity / 255;
            this.DisplayIfNeeded();
        }

        public void SetVisibleRegion(Region32 visibleRegion)
        {
        }

        /// <summary>
        /// Starts an AppKit drag from a synthetic left mouse-down at the current mouse location in
        /// this window, dragging the empty image with the pasteboard of the data store, which must
        /// be a MacPasteboardDataStore. The returned task completes when MacDraggingSource receives
        /// the end of the drag. Its continuation runs on the caller's synchronization context and
        /// keeps the dragging source reachable until then.
        /// </summary>
        public Task<XDragEffects> DoDragDrop(IXDataStore dataStore, XDragEffects allowedEffects)
        {
            var completionSource = new TaskCompletionSource<XDragEffects>();

            // have to drag something, even if it's nothing
            if (EmptyImage == null)
                EmptyImage = new NSImage(new CGSize(1, 1));

            var evnt = NSEvent.MouseEvent(
                NSEventType.LeftMouseDown,
                NSEvent.CurrentMouseLocation,
                NSEvent.CurrentModifierFlags,
                1,
                this.WindowNumber,
                null,
                1,
                1,
                0
            );
            
            var draggingSource = new MacDraggingSource(this, allowedEffects, completionSource);

            this.ContentView.DragImage(
                EmptyImage,
                NSEvent.CurrentMouseLocation,
                CGSize.Empty,
                evnt,
                ((MacPasteboardDataStore)dataStore).Pasteboard,
                draggingSource,
                false
            );

            return completionSource.Task.ContinueWith(t =>
            {
                GC.KeepAlive(draggingSource);
                return t.Result;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
