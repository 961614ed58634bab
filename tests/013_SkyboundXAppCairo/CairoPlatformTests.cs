using System;
using System.Collections;
using System.Reflection;
using System.Threading.Tasks;
using Skybound.Cairo;
using Skybound.Responsive;
using Skybound.XApp;
using Skybound.XApp.Cairo;
using Xunit;

namespace Skybound.Tests.XAppCairo
{
	[Collection("XApp")]
	public class CairoPlatformTests
	{
		// The host's part of a platform (MacPlatform on the Mac); the Cairo platform's own constructor does the rest.
		class HostPlatform : CairoPlatform
		{
			public override Surface CreateSurface(int width, int height, SurfaceContent contentType) { return new ImageSurface(PixelFormat.Argb32, width, height); }
			public override XCursor CreateCursor(XCursorID cursorId, ImageSurface overlay, RectAlignment overlayAlign, Point32? focalPoint) { return null; }
			public override void DrawCursor(XCursor cursor, Surface surface, double x, double y) { }
			public override void DrawNativeWindow(object nativeWindow, Surface dest, Rect32 sourceRect, Rect32 destRect) { }
			public override IXNativeWindow CreateNativeWindow(XWindow window) { return null; }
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

		[Fact]
		public void PlatformStartsInTheLightTheme()
		{
			XScreen.SetConfiguration(new[] { new XScreen(new Rect32(0, 0, 800, 600), new Rect32(0, 0, 800, 600), true, 96, 96) });
			var brush = CairoTheme.Brush(Brush.Red, Brush.Blue);
			// The platform registers the Cairo renderers for the whole process; the other toolkit tests run without them.
			var renderers = (IDictionary)typeof(XVisual).GetField("TypeToRendererMap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			var saved = new Hashtable(renderers);
			new HostPlatform();
			try
			{
				Assert.Equal(Brush.Red.EnumerateColors(), brush.EnumerateColors());
				XTheme.Current = CairoTheme.Dark;
				Assert.Equal(Brush.Blue.EnumerateColors(), brush.EnumerateColors());
			}
			finally
			{
				XTheme.Current = CairoTheme.Light;
				renderers.Clear();
				foreach (DictionaryEntry entry in saved)
					renderers[entry.Key] = entry.Value;
			}
		}
	}
}
