/*
 * Delegate signature for handlers receiving file browser event data.
 */
namespace Skybound.Responsive.DocumentModel {
	public delegate void DocFileBrowserEventHandler(object sender, DocFileBrowserEventArgs e);
}
