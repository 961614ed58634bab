/*
 * Classifies a storage item as a file, folder or special item.
 */
namespace Skybound.Responsive.Storage {
	public enum StorageItemKind {
		File, Folder, Special
	}
}
