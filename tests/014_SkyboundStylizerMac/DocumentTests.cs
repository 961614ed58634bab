using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Skybound.Responsive.DocumentModel;
using Skybound.Stylizer.UI;
using Skybound.Syntax;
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

		static async Task<DocTab> Open(string path)
		{
			// The tab as StylizerDialog makes it, without its editor view: the editor's scroll
			// view and showing the window need the Mac platform.
			var button = new XTabBarButton();
			button.FileTypes.Add(StylizerApplication.StyleSheetFileType);
			var tab = new DocTab { UITab = button };
			((IDocUITab)button).DocTab = tab;
			await tab.OpenAsync(StylizerApplication.StyleSheetFileType, new Uri(path), null, true, CancellationToken.None);
			return tab;
		}

		[Fact]
		public async Task StyleSheetOpensEditsSavesAndAsksToSaveOnClose()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
			var path = Path.Combine(folder, "site.css");
			File.WriteAllText(path, "p { color: red }");
			DocWorkspace.SetHandler(new Application());

			var tab = await Open(path);
			var state = (StyleSheetState)tab.Document.VersionedState;
			Assert.Equal("p { color: red }", state.Text);
			Assert.Equal("site.css", tab.Title);

			state.SetText("em { color: red }");
			Assert.True(tab.Document.HasUnsavedChanges);
			Assert.Equal("site.css*", tab.Title);
			Assert.Single(((SyntaxNode)tab.Document.VersionedState.State).ChildNodes);

			Assert.True(await tab.Save());
			Assert.Equal("em { color: red }", File.ReadAllText(path));
			Assert.False(tab.Document.HasUnsavedChanges);

			DocAlertMessage? alert = null;
			tab.ShowAlert += (sender, e) => { alert = e.AlertMessage; e.DialogResult = DocDialogResult.Cancel; return Task.FromResult(0); };
			state.SetText("a, em { color: red }");
			Assert.False(await tab.Close());
			Assert.Equal(DocAlertMessage.AskSaveChanges, alert);

			var missing = await Open(Path.Combine(folder, "missing.css"));
			Assert.True(missing.LoadError.IsNotFoundError);
		}
	}
}
