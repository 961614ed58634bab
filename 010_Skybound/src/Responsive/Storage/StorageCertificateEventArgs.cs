using System;

namespace Skybound.Responsive.Storage
{

	/// <summary>
	/// Provides data for the <see cref="StorageService.CertificateUntrusted"/> event.
	/// </summary>
	/// <remarks>
	/// Event handlers set the <see cref="IsCertificateAllowed" /> property to <see langword="true"/> to accept the certificate.
	/// </remarks>
	public class StorageCertificateEventArgs : StorageEventArgs
	{

		/// <summary>
		/// Initializes a new <see cref="StorageCertificateEventArgs"/>.
		/// </summary>
		public StorageCertificateEventArgs(Uri requestingUri, string certHash, Uri originUri, StorageConnection optionalConnection = null) : base(originUri, optionalConnection)
		{

			// The certificate hash is not checked and may be null.
			Require.NotNull(requestingUri, nameof(requestingUri));

			RequestingUri = requestingUri;
			CertHash = certHash;

		}

		/// <summary>
		/// Gets a <see cref="Uri"/> that identifies the resource whose certificate is untrusted.
		/// </summary>
		/// <value>
		/// A <see cref="Uri"/> that identifies the resource.
		/// </value>
		public Uri RequestingUri { get; private set; }

		/// <summary>
		/// Gets the hash representing the certificate.
		/// </summary>
		public string CertHash { get; private set; }

		/// <summary>
		/// Gets or sets whether the untrusted certificate is acceptable for the current connection.
		/// </summary>
		public bool IsCertificateAllowed { get; set; }

	}

}
