/*
 * Keeps a submenu in step with the workspace's recent-documents list while this item is available.
 * The constructor ties Attach and Detach to the availability channel; Attach subscribes to list
 * changes and runs the handler once so the menu matches the current list at once, and Detach
 * unsubscribes, empties and disables the menu. The handler builds one item per document URI, then
 * appends a shared separator and a clear-list item.
 */
using System;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;
using Skybound.Selective;

namespace Skybound.XApp
{
	/// <summary>
	/// Provides a menu item that dynamically updates to contain items representing the collection of most recently opened documents.
	/// </summary>
	public class XOpenRecentMenuItem : XMenuItem
	{
		/// <summary>
		/// Key under which each generated item stores its document URI; GetRecentDocument reads it
		/// back for Synchronize.
		/// </summary>
		private static readonly object RecentDocumentProperty = new object();

		/// <summary>
		/// Initializes a new instance of the <see cref="XOpenRecentMenuItem"/> class.
		/// </summary>
		public XOpenRecentMenuItem()
		{
			Channel.ApplyPatchWhenTrue(IsAvailableChannel(), Attach, Detach);
		}

		#region ClearItemText

		private string _ClearItemText;

		/// <summary>
		/// Gets or sets the text displayed on the last menu item allowing the user to clear the recent documents list.
		/// </summary>
		public string ClearItemText
		{
			// A null backing value yields "Clear Menu"; the setter also pushes the text to the
			// clear item once it exists.
			get { return _ClearItemText ?? "Clear Menu"; }
			set
			{
				_ClearItemText = value;
				if (ClearMenuItem != null) ClearMenuItem.Text = ClearItemText;
			}
		}

		#endregion

		#region Initialization

		private void Attach()
		{
			DocWorkspace.Instance.RecentDocumentsChanged += DocWorkspace_RecentDocumentsChanged;
			DocWorkspace_RecentDocumentsChanged(DocWorkspace.Instance, EventArgs.Empty);
		}

		private void Detach()
		{
			DocWorkspace.Instance.RecentDocumentsChanged -= DocWorkspace_RecentDocumentsChanged;
			MenuItems.Clear();
			Disabled = true;
		}

		#endregion

		private static XMenuItem CreateRecentDocumentItem(Uri documentUri)
		{
			// Credentials and fragment are removed from the URI before it becomes display text.
			var menuItem = new XMenuItem { Text = TrimCenterEllipsis(documentUri.RemoveCredential().RemoveFragment().ToStringOrLocalPath(), 96) };
			SetRecentDocument(menuItem, documentUri);
			menuItem.Click += async (a, b) =>
			{
				var w = XWindow.ActiveWindow as IDocUIWindow;
				// If the active window has no document window, the first displayed window that has
				// one is used; failing that, the workspace opens the tab.
				if (w?.DocWindow == null) w = XWindow.EnumDisplayedWindows().OfType<IDocUIWindow>().FirstOrDefault(window => window.DocWindow != null);
				if (w != null && w.DocWindow != null) await w.DocWindow.OpenTab(documentUri, null);
				else await DocWorkspace.Instance.OpenTab(documentUri, null);
			};
			return menuItem;
		}

		private static string TrimCenterEllipsis(string s, int maxLength)
		{
			// With length 100 and maxLength 96, the first 48 and last 48 chars join around "...",
			// giving 99 chars.
			if (s.Length > maxLength) return s.Substring(0, maxLength / 2) + "..." + s.Substring(s.Length - maxLength / 2);
			return s;
		}

		private static Uri GetRecentDocument(XMenuItem menuItem)
		{
			return menuItem.GetProperty<Uri>(RecentDocumentProperty, null);
		}

		private static void SetRecentDocument(XMenuItem menuItem, Uri document)
		{
			menuItem.SetProperty<Uri>(RecentDocumentProperty, document, null);
		}

		private XMenuItem SeparatorItem;
		private XMenuItem ClearMenuItem;

		private void DocWorkspace_RecentDocumentsChanged(object sender, EventArgs e)
		{
			// An empty list returns before the separator and clear item are added.
			if (DocWorkspace.Instance.RecentDocuments.Count == 0)
			{
				MenuItems.Clear();
				Disabled = true;
				return;
			}

			MenuItems.Synchronize(DocWorkspace.Instance.RecentDocuments, GetRecentDocument, CreateRecentDocumentItem);

			if (SeparatorItem == null) SeparatorItem = new XMenuItem { IsSeparator = true };
			if (ClearMenuItem == null) ClearMenuItem = new XMenuItem { CommandResponder = Responder.Reflect(DocWorkspace.Instance), CommandName = "ClearRecentDocuments", Text = ClearItemText };
			// Checking the last item keeps repeated changes from appending the separator and clear
			// item twice.
			if (MenuItems.LastOrDefault() != ClearMenuItem)
			{
				MenuItems.Add(SeparatorItem);
				MenuItems.Add(ClearMenuItem);
			}

			Disabled = false;
		}
	}
}
