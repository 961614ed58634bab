/*
 * Storage connection states, with Disconnected as the default value 0.
 */
namespace Skybound.Responsive.Storage {
	public enum StorageState {
		Disconnected, Connecting, Ready
	}
}
