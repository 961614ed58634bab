/*
 * Drives the Stylizer window's menu items by their key equivalents and checks where each command
 * lands. Undo, redo and save act on the tab's document, Select All acts on the focused editor, and
 * Close goes through the tab's save-changes alert. Item finds the one menu item bound to a
 * shortcut.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Selective.Hierarchy;
using Skybound.Stylizer.UI;
using Skybound.Tests.XAppCairo;
using Skybound.XApp;
using Xunit;

namespace Skybound.Tests.Stylizer
{
	[Collection("XApp")]
	public class MenuTests
	{
		static XMenuItem Item(XDialog dialog, KeyModifiers modifiers, Key key)
		{
			// Single throws if no item or more than one item in the menu bar has that shortcut, so
			// a duplicate binding fails the test.
			return dialog.MenuBar.DescendantNodesAndSelf().OfType<XMenuItem>().Single(m => m.KeyEquivalent == new KeyEquivalent(modifiers, key));
		}

		[Fact]
		public void UndoRedoSaveSelectAllAndCloseItemsReachTheTabAndTheFocusedEditor()
		{
			HostPlatform.Run(async () =>
			{
				var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".css");
				File.WriteAllText(path, "p { color: red }");
				var dialog = await DocumentTests.Open(path);
				var tab = dialog.DocWindow.Tabs.Single();
				// Inserts "a" at the start, making "ap { color: red }", the text that Redo
				// restores below.
				DocumentTests.Type(tab, "a");

				// Undo brings back the text from before the last edit; Redo, the edited text.
				Item(dialog, KeyModifiers.Command, Key.Z).SendCommand();
				Assert.Equal("p { color: red }", DocumentTests.Editor(tab).TextView.Text);
				Assert.Equal("p { color: red }", ((StyleSheetState)tab.Document.VersionedState).Text);
				Item(dialog, KeyModifiers.Command | KeyModifiers.Shift, Key.Z).SendCommand();
				Assert.Equal("ap { color: red }", ((StyleSheetState)tab.Document.VersionedState).Text);

				Item(dialog, KeyModifiers.Command, Key.S).SendCommand();
				// Save finishes asynchronously, so the loop polls up to 100 times at 10 ms, about
				// one second, until the document has no unsaved changes.
				for (int i = 0; i < 100 && tab.Document.HasUnsavedChanges; i++)
					await Task.Delay(10);
				Assert.Equal("ap { color: red }", File.ReadAllText(path));

				var alert = new TaskCompletionSource<DocAlertMessage>();
				// Answering Cancel stops the close, so the tab is still the window's only tab
				// afterwards.
				tab.ShowAlert += (sender, e) => { alert.TrySetResult(e.AlertMessage); e.DialogResult = DocDialogResult.Cancel; return Task.FromResult(0); };
				// Select All has no responder of its own, so it goes to the focused editor.
				Item(dialog, KeyModifiers.Command, Key.A).SendCommand();
				DocumentTests.Type(tab, "b");
				Assert.Equal("b", DocumentTests.Editor(tab).TextView.Text);
				Item(dialog, KeyModifiers.Command, Key.W).SendCommand();
				Assert.Same(alert.Task, await Task.WhenAny(alert.Task, Task.Delay(1000)));
				Assert.Equal(DocAlertMessage.AskSaveChanges, alert.Task.Result);
				Assert.Same(tab, dialog.DocWindow.Tabs.Single());

				// About, from the application menu, shows the product and its version.
				Assert.True(((StylizerApplication)DocWorkspace.Handler).ShowAbout());
				Assert.Equal("About Stylizer: Stylizer 7.0.0", HostPlatform.LastMessage);
			});
		}
	}
}
