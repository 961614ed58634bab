/*
 * Delegate signature for handlers receiving file type event data.
 */
namespace Skybound.Responsive.DocumentModel {
	public delegate void DocFileTypeEventHandler(object sender, DocFileTypeEventArgs e);
}
