/*
 * Runs the Cairo platform through the test host. A theme brush takes its light or dark colour from
 * the current XTheme, and an alert showing the application icon draws into an image surface while
 * no application image is set. The first test saves and restores the renderer map and the theme,
 * since both are process-wide statics.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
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
		[Fact]
		public void PlatformStartsInTheLightTheme()
		{
			var brush = CairoTheme.Brush(Brush.Red, Brush.Blue);
			// The platform registers the Cairo renderers for the whole process; the other toolkit tests run without them.
			var renderers = (IDictionary)typeof(XVisual).GetField("TypeToRendererMap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			// The map is copied before registering, so the finally block can put back exactly the
			// renderers that were there.
			var saved = new Hashtable(renderers);
			HostPlatform.Register();
			try
			{
				Assert.Equal(Brush.Red.EnumerateColors(), brush.EnumerateColors());
				// After switching to the dark theme, the same brush gives its second colour.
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

		[Fact]
		public void AlertWithTheApplicationIconPaintsWhenThereIsNoApplicationImage()
		{
			// The test runs inside the host event loop, so the alert's continuations run on that
			// loop's thread.
			HostPlatform.Run(async () =>
			{
				var shown = XAlert.Show(null, "Saved.", "Style sheet", XAlertIcon.Application);
				// The newest top-level window is the alert just shown. It is drawn once at its
				// full size, straight through its native window interface.
				var alert = (XDialog)XWindow.TopLevelWindows.Last();
				using (var surface = new ImageSurface(PixelFormat.Argb32, alert.Width, alert.Height))
				using (var context = new DrawingContext(surface))
					((IXNativeWindowInterface)alert).NotifyDraw(context.ToCreateDrawEventArgs(), PointD.Empty, new Region32(new Rect32(0, 0, alert.Width, alert.Height)));
				// Closing the window completes the task returned by Show, so awaiting it last lets
				// the test task end and the loop quit.
				await alert.CloseWindow();
				await shown;
			});
		}
	}
}
