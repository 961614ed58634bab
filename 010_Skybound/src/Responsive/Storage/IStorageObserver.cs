/*
 * Receives storage notifications: connection state, connection errors, progress and log messages
 * arrive as plain calls, while credential and certificate callbacks return a Task for asynchronous
 * handling.
 */
using System.Threading.Tasks;

namespace Skybound.Responsive.Storage {
	public interface IStorageObserver {
		void ConnectionStateChanged(object sender, StorageConnectionStateEventArgs e);
		void ConnectionErrorChanged(object sender, StorageConnectionErrorEventArgs e);
		Task CredentialRequired(object sender, StorageCredentialEventArgs e);
		Task CredentialValidated(object sender, StorageCredentialEventArgs e);
		Task CertificateUntrusted(object sender, StorageCertificateEventArgs e);
		void ProgressUpdated(object sender, StorageProgressEventArgs e);
		void MessageLogged(object sender, StorageMessageEventArgs e);
	}
}
