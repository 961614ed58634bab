/*
 * Cache modes: automatic refresh, always refresh, or bypass the cache.
 */
namespace Skybound.Responsive.Storage {
	public enum StorageCacheMode {
		AutomaticRefresh, AlwaysRefresh, Bypass
	}
}
