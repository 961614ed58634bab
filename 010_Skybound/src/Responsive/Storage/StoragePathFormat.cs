/*
 * Path support: none, absolute paths, or absolute escaped URIs.
 */
namespace Skybound.Responsive.Storage {
	public enum StoragePathFormat {
		NotSupported, AbsolutePath, AbsoluteEscapedUri
	}
}
