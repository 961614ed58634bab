/*
 * Nine storage failure statuses, with Internal as the default value 0.
 */
namespace Skybound.Responsive.Storage {
	public enum StorageExceptionStatus {
		Internal, NotConnected, CredentialRequired, InvalidFileName, InvalidPath, InvalidPattern, ChangeDirectoryFailed, AccessDenied, CertificateError
	}
}
