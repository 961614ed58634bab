namespace Skybound.Stylizer.UI
{
	using System;
	using System.Threading.Tasks;
	using Responsive.DocumentModel;
	using Responsive.Layout;
	using XApp;
	using XBrowse;

	/// <summary>
	/// A tab's content: the style sheet's text for editing and, beside it, a browser preview.
	/// </summary>
	public class StyleSheetEditorView : XView
	{
		public readonly XTextField TextView = new XTextField { MultiLine = true };

		public readonly XView PreviewView = new XView { Position = StackPosition.Right, Width = 400 };

		private DocTab DocTab;

		public StyleSheetEditorView()
		{
			Subviews.Add(PreviewView);
			Subviews.Add(new XScrollView(TextView) { Position = StackPosition.Fill });

			// Each edit makes a new version of the document, which marks it changed.
			TextView.TextEdited += (sender, e) => State?.SetText(TextView.Text);
		}

		private StyleSheetState State
		{
			get { return DocTab?.Document?.VersionedState as StyleSheetState; }
		}

		/// <summary>
		/// Shows the document of <paramref name="tab"/> until the returned action is called.
		/// </summary>
		public Action ShowDocTab(DocTab tab)
		{
			DocTab = tab;
			EventHandler documentChanged = (sender, e) =>
			{
				TextView.Text = State?.Text ?? "";
				ShowPreview(tab.LoadUri);
			};
			tab.DocumentChanged += documentChanged;
			documentChanged(tab, EventArgs.Empty);

			return () =>
			{
				tab.DocumentChanged -= documentChanged;
				DocTab = null;
			};
		}

		/// <summary>
		/// Loads <paramref name="uri"/> in the preview, through the first browser engine registered
		/// with <see cref="XBrowseFactory"/>.
		/// </summary>
		private async void ShowPreview(Uri uri)
		{
			XBrowseFactory factory = null;
			XBrowseFactory.ObserveRegisteredFactories(f => factory = factory ?? f).Dispose();
			if (factory == null || XBrowsePlatform.Current == null)
				return;

			var control = PreviewView.NativeGuest as IXBrowseControl;
			if (control == null)
				PreviewView.NativeGuest = control = XBrowsePlatform.Current.CreateBrowseControl();

			var view = control.BrowseView;
			if (view == null)
			{
				view = await factory.CreateView(new XBrowseViewCreateParams
				{
					Identity = factory.Identity,
					ParentWindow = control.Handle,
					Width = PreviewView.Width,
					Height = PreviewView.Height,
					Url = uri?.AbsoluteUri ?? "about:blank"
				});
				await control.SetBrowseView(view);
			}
			else if (uri != null)
				await view.NavigateAsync(uri.AbsoluteUri);
		}
	}
}
