/*
 * Delegate for collection change handlers, typed by the collection's item type.
 */
namespace Skybound.Responsive.DocumentModel {
	public delegate void DocCollectionChangedEventHandler<T>(object sender, DocCollectionChangedEventArgs<T> e);
}
