using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Stylizer.UI;
using Skybound.Syntax;
using Skybound.Tests.XAppCairo;
using Skybound.XApp;
using Xunit;

namespace Skybound.Tests.Stylizer
{
	[Collection("XApp")]
	public class DocumentTests
	{
		class Application : StylizerApplication
		{
		}

		// Opens the style sheets as the program does at its start: a StylizerDialog with a tab and
		// an editor for each.
		internal static async Task<StylizerDialog> Open(params string[] paths)
		{
			// The workspace takes one handler for the life of the process.
			if (DocWorkspace.Handler == null)
				DocWorkspace.SetHandler(new Application());
			Assert.True(await DocWorkspace.Instance.OpenTabsOrNew(paths));
			return (StylizerDialog)DocWorkspace.Instance.Windows.Last().UIWindow;
		}

		internal static StyleSheetEditorView Editor(DocTab tab)
		{
			return (StyleSheetEditorView)((XTabBarButton)tab.UITab).ChildView;
		}

		// Focuses the tab's editor and types the text through the window's key events.
		internal static void Type(DocTab tab, string text)
		{
			Assert.True(Editor(tab).TextView.Focus());
			foreach (var c in text)
				XWindow.SendKeyDownEvent(Key.None, KeyModifiers.None, c, true);
		}

		[Fact]
		public void StyleSheetOpensInTheWindowIsTypedIntoAndSaves()
		{
			HostPlatform.Run(async () =>
			{
				var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
				var path = Path.Combine(folder, "site.css");
				File.WriteAllText(path, "p { color: red }");

				var dialog = await Open(path);
				var tab = dialog.DocWindow.Tabs.Single();
				Assert.Single(dialog.TabBar.Buttons);
				Assert.Equal("site.css", tab.Title);
				Assert.Equal("site.css", ((HostPlatform.Window)dialog.NativeWindow).Title);
				Assert.Equal(new Size32(800, 600), dialog.Size);
				// Opening it again shows the tab that holds it.
				Assert.True(await DocWorkspace.Instance.OpenTabsOrNew(path));
				Assert.Single(dialog.DocWindow.Tabs);

				var editor = Editor(tab);
				Assert.Equal("p { color: red }", editor.TextView.Text);
				Type(tab, "em ");
				Assert.Equal("em p { color: red }", ((StyleSheetState)tab.Document.VersionedState).Text);
				Assert.Equal("site.css*", tab.Title);
				Assert.Equal("site.css*", dialog.Title);
				Assert.Single(((SyntaxNode)tab.Document.VersionedState.State).ChildNodes);

				Assert.True(await tab.Save());
				Assert.Equal("em p { color: red }", File.ReadAllText(path));
				Assert.Equal("site.css", dialog.Title);

				// New on a tab with unsaved changes asks to save them; Yes saves, then the new document opens.
				Type(tab, "a ");
				tab.ShowAlert += (sender, e) => { e.DialogResult = DocDialogResult.Yes; return Task.FromResult(0); };
				Assert.True(await tab.NewForFileType(tab.Document.FileType, false));
				Assert.Equal("em a p { color: red }", File.ReadAllText(path));
				Assert.Equal("", ((StyleSheetState)tab.Document.VersionedState).Text);

				var missing = (await Open(Path.Combine(folder, "missing.css"))).DocWindow.Tabs.Single();
				Assert.True(missing.LoadError.IsNotFoundError);
			});
		}
	}
}
