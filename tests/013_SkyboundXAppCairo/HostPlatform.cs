using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Skybound.ApplicationServices;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.TextRendering;
using Skybound.XApp;
using Skybound.XApp.Cairo;
using Skybound.XBrowse;

namespace System.Runtime.CompilerServices
{
	// The compiler's marker for a module initializer, which .NET Framework's libraries lack.
	[AttributeUsage(AttributeTargets.Method)]
	sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Skybound.Tests.XAppCairo
{
	// Stands in for the host's part of the Cairo platform (MacPlatform, MacWindow, the run loop and
	// CoreText on the Mac). A process has one platform, so the tests share this one: a window keeps
	// its title and is activated when shown, and text is laid out in cells.
	class HostPlatform : CairoPlatform
	{
		// AppInfo takes the program from the first frame of the stack that first reads it: on the Mac
		// that is MacProgram.Main, here a thread that starts in this assembly, before any test runs.
		[ModuleInitializer]
		internal static void ReadAppInfo()
		{
			var thread = new Thread(() => AppInfo.ProductNameAndMajorVersion.ToString());
			thread.Start();
			thread.Join();
		}

		static HostPlatform Instance;

		public static void Register()
		{
			if (Instance == null)
				Instance = new HostPlatform();
			XPlatform.Current = Instance;
			TextRuntime.Default = new CellRuntime();
			XScreen.SetConfiguration(new[] { new XScreen(new Rect32(0, 0, 1280, 800), new Rect32(0, 0, 1280, 800), true, 72, 72) });
			// No browser engine runs here, so the editor shows no preview.
			XBrowsePlatform.Current = null;
		}

		// Runs the test inside the host's event loop, as the program runs, until its task ends.
		public static void Run(Func<Task> test)
		{
			Register();
			var loop = new EventLoop();
			XEventLoop.Current = loop;
			var context = SynchronizationContext.Current;
			Task task = null;
			try
			{
				loop.StartEventLoop(() => (task = test()).ContinueWith(t => loop.QuitEventLoop()));
			}
			finally
			{
				SynchronizationContext.SetSynchronizationContext(context);
			}
			task.GetAwaiter().GetResult();
		}

		// Callbacks and continuations run one at a time on the test's thread.
		class EventLoop : XEventLoop
		{
			readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
			bool Quit;

			class Context : SynchronizationContext
			{
				readonly EventLoop Loop;
				public Context(EventLoop loop) { Loop = loop; }
				public override void Post(SendOrPostCallback d, object state) { Loop.Queue.Add(() => d(state)); }
			}

			class Callback : IXEventLoopCallback
			{
				public Timer Timer;
				public void Reset() { }
				public void Cancel() { Timer.Dispose(); }
			}

			protected override void EnterEventLoop(Action onEntered)
			{
				SynchronizationContext.SetSynchronizationContext(new Context(this));
				onEntered();
				while (!Quit)
					Queue.Take()();
			}

			public override void DoEventLoop()
			{
				Action action;
				while (Queue.TryTake(out action))
					action();
			}

			public override void QuitEventLoop() { Queue.Add(() => Quit = true); }

			public override IXEventLoopCallback ScheduleCallback(Action callback, int intervalInMilliseconds, bool autoRepeat)
			{
				return new Callback { Timer = new Timer(_ => Queue.Add(callback), null, intervalInMilliseconds, autoRepeat ? intervalInMilliseconds : Timeout.Infinite) };
			}
		}

		// A font is one with the metrics of a 10x20 cell.
		class CellRuntime : CairoTextRuntimeTests.CellRuntime
		{
			class CellFont : IFontFace
			{
				public FontAttributes Attributes { get; set; }
				public FontMetrics Metrics { get { return new FontMetrics(0, 15, 5, 0); } }
			}

			public override IFontFace CreateFontFace(FontAttributes attributes, IDictionary customAttributes) { return new CellFont { Attributes = attributes }; }
		}

		public class Window : IXNativeDialog
		{
			readonly XWindow XWindow;
			public Window(XWindow window) { XWindow = window; }
			public string Title;
			public IntPtr Handle { get { return IntPtr.Zero; } }
			public IXNativeWindowInterface Interface { get { return XWindow; } }
			public void SetBounds(Rect32 screenBounds) { }
			public bool ScrollWindow(Rect32 scroll, Point32 offset, Rect32 clip) { return false; }
			public void RequestRepaint(Rect32 invalidRect) { }
			public void RepaintNow() { }
			public void Hide() { }
			public Task<XDragEffects> DoDragDrop(IXDataStore dataStore, XDragEffects allowedEffects) { return Task.FromResult(XDragEffects.None); }
			public void SetTitle(string title) { Title = title; }
			public Padding32 EdgeExtents { get { return new Padding32(); } }
			public void SetCustomFrameMetrics(Padding32 extendFrameIntoContent, Padding32 extendContentIntoFrame) { }
			public void Show(IXNativeDialog modalParent, bool activate) { if (activate) Interface.NotifyIsActivatedChanged(true); }
			public void UpdateNativeControl(object nativeControl, bool visible, Rect32 bounds) { }
			public void FocusNativeControl(object nativeControl, bool focus) { }
			public void SetWindowState(XWindowState windowState) { }
			public void ToggleFullScreen() { }
		}

		// The last message the platform showed, as "title: message".
		public static string LastMessage;
		public override void Message(string message, string title) { LastMessage = title + ": " + message; }
		// The caret doesn't blink, so it needs no timer.
		public override int CaretBlinkTime { get { return 0; } }
		public override IXNativeWindow CreateNativeWindow(XWindow window) { return new Window(window); }
		public override Surface CreateSurface(int width, int height, SurfaceContent contentType) { return new ImageSurface(PixelFormat.Argb32, width, height); }
		public override XCursor CreateCursor(XCursorID cursorId, ImageSurface overlay, RectAlignment overlayAlign, Point32? focalPoint) { return null; }
		public override void DrawCursor(XCursor cursor, Surface surface, double x, double y) { }
		public override void DrawNativeWindow(object nativeWindow, Surface dest, Rect32 sourceRect, Rect32 destRect) { }
		public override IXDataStore CreateDataStore() { return null; }
		public override Point32 PointToScreen(IXNativeWindow window, Point32 windowPoint) { return windowPoint; }
		public override Point32 PointToWindow(IXNativeWindow window, Point32 screenPoint) { return screenPoint; }
		public override PointD MouseLocationD { get; set; }
		public override XMouseButtons MousePressedButtons { get { return 0; } }
		public override KeyModifiers KeyModifiers { get { return 0; } }
		public override string ClipboardText { get; set; }
		public override Task<bool> ShowOpenDialog(XFileDialog fileDialog, IXNativeDialog parentDialog, Func<Rect32> getSheetBounds) { return Task.FromResult(false); }
		public override Task<bool> ShowSaveDialog(XFileDialog fileDialog, IXNativeDialog parentDialog, Func<Rect32> getSheetBounds) { return Task.FromResult(false); }
	}
}
