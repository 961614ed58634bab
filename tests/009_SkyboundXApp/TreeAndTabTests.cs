using System.Linq;
using System.Threading.Tasks;
using Skybound.XApp;
using Xunit;

namespace Skybound.Tests.XApp
{
	// XListView measures its rows with the platform's dialog font and text runtime, so list
	// selection needs the Mac platform; the tree view and the tab bar run here.
	[Collection("XApp")]
	public class TreeAndTabTests
	{
		[Fact]
		public void TreeNodesExpandAndSelectAsRanges()
		{
			var tree = new XTreeView();
			var first = new XTreeNode();
			var second = new XTreeNode();
			var child = new XTreeNode();
			tree.Nodes.Add(first);
			tree.Nodes.Add(second);
			first.Nodes.Add(child);

			Assert.False(child.IsVisible);
			first.IsOpen = true;
			Assert.True(child.IsVisible);

			tree.SetPrimaryNode(second);
			Assert.Equal(new[] { second }, tree.SelectedNodes);
			Assert.True(tree.SelectNodes(second, first));
			Assert.Equal(new[] { first, second }, tree.SelectedNodes);

			// Selecting a node inside a collapsed node opens its ancestors.
			first.IsOpen = false;
			tree.SetPrimaryNode(child);
			Assert.True(first.IsOpen);
			Assert.Equal(new[] { child }, tree.SelectedNodes);
		}

		[Fact]
		public void MoveToEndOfDocumentOnAnEmptyTreeFindsNoNode()
		{
			var tree = new XTreeView();
			Assert.False(tree.MoveToEndOfDocument());
		}

		[Fact]
		public async Task TabsAreAddedCheckedOneAtATimeAndClosedToTheirNeighbour()
		{
			var bar = new XTabBar();
			var content = new XView();
			var tabs = Enumerable.Range(0, 3).Select(i => new XTabBarButton { Text = "tab" + i, HasCloseButton = true }).ToArray();
			foreach (var tab in tabs)
				bar.Buttons.Add(tab);
			tabs[1].ChildView = new XView();
			content.Subviews.Add(tabs[1].ChildView);

			tabs[0].PerformClick();
			tabs[1].PerformClick();
			Assert.Same(tabs[1], bar.CheckedButton);
			Assert.False(tabs[0].IsChecked);

			var childView = tabs[1].ChildView;
			Assert.True(await tabs[1].Close());
			Assert.Same(tabs[2], bar.CheckedButton);
			Assert.Null(childView.ParentView);
		}
	}
}
