namespace Skybound.Stylizer.UI
{
	using System.Collections.Generic;
	using Responsive.DocumentModel;
	using Responsive.Layout;
	using Selective;
	using XApp;
	using XApp.DocumentModel;

	/// <summary>
	/// A document window: a tab bar with one tab for each open style sheet.
	/// </summary>
	public class StylizerDialog : XDialog
	{
		public readonly XTabBar TabBar = new XTabBar { Position = StackPosition.Top };

		public StylizerDialog()
		{
			Subviews.Add(TabBar);
			// Sized as XAlert sizes its window: by its size request.
			Position = StackPosition.Top;
			BoundsRequestNoResize = true;
			SizeRequestMinimum = new Size32(800, 600);
			TabBar.WindowTitleChannel(false).SubscribeLatest(title => Title = title.GetValueOrDefault());
		}

		protected override IDocUITab CreateDocUITab(DocFileType fileType)
		{
			var editor = new StyleSheetEditorView { Position = StackPosition.Fill };
			var button = new XTabBarButton { HasCloseButton = true, ChildView = editor };
			button.FileTypes.Add(fileType);

			// The tab asks for passwords and about untrusted certificates, shows its load errors
			// and waits modally while it loads.
			new XTabBarButtonCredentialPromptExtender { Source = button };
			new XTabBarButtonUntrustedCertificatePromptExtender { Source = button };
			button.DocTabChannel().ApplyPatch(tab =>
			{
				var loadError = new XDocTabLoadErrorExtender { Source = tab };
				var modalWait = new XDocTabModalWaitExtender { Source = tab };
				var detachEditor = editor.ShowDocTab(tab);
				return () =>
				{
					detachEditor();
					modalWait.Source = null;
					loadError.Source = null;
				};
			});

			// DocWindow inserts the tab into DocUITabs.
			Subviews.Add(editor);
			return button;
		}

		protected override IList<IDocUITab> DocUITabs
		{
			get { return TabBar.UITabs; }
		}
	}
}
