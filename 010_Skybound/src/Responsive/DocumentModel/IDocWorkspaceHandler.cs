/*
 * Declares what a workspace supplies: the file types it handles, a UI window for a given file
 * type, versioned state built asynchronously from raw bytes, and asynchronous handlers for alerts
 * and for the open, open-URL, save and file-browser dialogs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Skybound.Responsive.DocumentModel {
	public interface IDocWorkspaceHandler {
		IReadOnlyList<DocFileType> FileTypes { get; }
		IDocUIWindow CreateUIWindow(DocFileType fileType);
		Task<IDocVersionedState> CreateVersionedState(byte[] data, DocFileType fileType);
		Task OnShowAlert(object sender, DocAlertEventArgs e);
		Task OnShowOpenDialog(object sender, DocDialogEventArgs e);
		Task OnShowOpenUrlDialog(object sender, DocDialogEventArgs e);
		Task OnShowSaveDialog(object sender, DocSaveDialogEventArgs e);
		Task OnShowFileBrowser(object sender, DocFileBrowserEventArgs e);
	}
}
