using Skybound.XApp;
using Xunit;

namespace Skybound.Tests.XApp
{
	// Layout runs per window, and a window draws through the platform's native window, so the
	// stack and grid layout needs the Mac platform; the tree itself runs here.
	[Collection("XApp")]
	public class ViewTreeTests
	{
		[Fact]
		public void ChildViewsJoinLeaveAndFollowTheirParent()
		{
			var root = new XView();
			var first = new XView();
			var second = new XView();
			var leaf = new XView();
			root.Subviews.Add(first);
			root.Subviews.Add(second);
			second.Subviews.Add(leaf);

			Assert.Same(root, first.ParentView);
			Assert.Equal(new XVisual[] { first, second }, root.AllVisuals);
			Assert.Same(second, first.NextView);

			second.Hidden = true;
			second.Disabled = true;
			Assert.False(leaf.IsVisible);
			Assert.False(leaf.IsEnabled);
			Assert.True(first.IsVisible);
			second.Hidden = false;
			second.Disabled = false;
			Assert.True(leaf.IsVisible);
			Assert.True(leaf.IsEnabled);

			root.Subviews.Remove(first);
			Assert.Null(first.ParentView);
			Assert.Null(second.PreviousView);
			Assert.Equal(new XVisual[] { second }, root.AllVisuals);
		}

		[Fact]
		public void PointsFindTheTopmostDescendantAndTranslateBetweenViews()
		{
			var root = new XView { OffsetBounds = new Rect32(0, 0, 100, 100) };
			var panel = new XView { OffsetBounds = new Rect32(10, 20, 30, 40) };
			var button = new XView { OffsetBounds = new Rect32(5, 5, 10, 10) };
			var cover = new XView { OffsetBounds = new Rect32(0, 0, 30, 8) };
			root.Subviews.Add(panel);
			panel.Subviews.Add(button);
			panel.Subviews.Add(cover);

			// The child added last is on top; right and bottom edges are outside a view, so the
			// button spans 15..24 across and 25..34 down in the root.
			Assert.Same(cover, root.DescendantAtPoint(new Point32(16, 26)));
			Assert.Same(button, root.DescendantAtPoint(new Point32(16, 30)));
			Assert.Same(button, root.DescendantAtPoint(new Point32(24, 34)));
			Assert.Same(panel, root.DescendantAtPoint(new Point32(25, 30)));
			Assert.Equal(new Point32(1, 5), button.TranslateToLocal(root, new Point32(16, 30)));
			Assert.Equal(new Point32(16, 30), root.TranslateToLocal(button, new Point32(1, 5)));
		}
	}
}
