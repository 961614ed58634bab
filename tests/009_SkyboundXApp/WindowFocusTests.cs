using System.Collections.Generic;
using Skybound.XApp;
using Xunit;

namespace Skybound.Tests.XApp
{
	// The views here have no size and no layout position, so nothing asks the platform's native
	// window to repaint; showing, drawing and mouse and key input need the Mac platform.
	[Collection("XApp")]
	public class WindowFocusTests
	{
		[Fact]
		public void TabMovesFocusThroughTheWindowAndContainersSeeItLeave()
		{
			var window = new XWindow(XWindowDecorations.None, XWindowInputKind.Accept, XWindowSurfaceKind.Opaque);
			var panel = new XView();
			var first = new XButton();
			var second = new XButton();
			var last = new XButton();
			window.Subviews.Add(panel);
			panel.Subviews.Add(first);
			panel.Subviews.Add(second);
			window.Subviews.Add(last);

			var log = new List<string>();
			panel.FocusEnter += (s, e) => log.Add("panel enter");
			panel.FocusLeave += (s, e) => log.Add("panel leave, focused " + (window.FocusedView == second));
			panel.FocusLeaveComplete += (s, e) => log.Add("panel left, focused " + (window.FocusedView == last));

			Assert.True(first.Focus());
			Assert.True(first.InsertTab());
			Assert.Same(second, window.FocusedView);
			Assert.True(panel.ContainsFocus);

			Assert.True(second.InsertTab());
			Assert.Same(last, window.FocusedView);
			Assert.False(panel.ContainsFocus);
			Assert.Equal(new[] { "panel enter", "panel leave, focused True", "panel left, focused True" }, log);

			// The last tab stop wraps round to the first.
			Assert.True(last.InsertTab());
			Assert.Same(first, window.FocusedView);
		}
	}
}
