using System;
using System.Net;

namespace Skybound.Responsive.Storage
{

	/// <summary>
	/// Provides data for the <see cref="Skybound.Responsive.Storage.StorageService.CredentialRequired"/> event.
	/// </summary>
	public class StorageCredentialEventArgs : StorageEventArgs
	{

		/// <summary>
		/// Initializes a new <see cref="StorageCredentialEventArgs"/>.
		/// </summary>
		public StorageCredentialEventArgs(Uri requestingUri, object status, bool firstAttempt, NetworkCredential credential, Uri originUri, StorageConnection optionalConnection = null) : base(originUri, optionalConnection)
		{

			// Only the requesting URI is required; status and credential may be null.
			Require.NotNull(requestingUri, nameof(requestingUri));

			RequestingUri = requestingUri;
			Status = status;
			FirstAttempt = firstAttempt;
			// The caller's credential object is stored as given; a handler may replace it through
			// the setter.
			Credential = credential;

		}

		/// <summary>
		/// Gets a <see cref="Uri"/> that identifies the resource that requires credentials.
		/// </summary>
		/// <value>
		/// A <see cref="Uri"/> that identifies the resource.
		/// </value>
		public Uri RequestingUri { get; private set; }

		/// <summary>
		/// Gets additional reason for why the response was not successful.
		/// </summary>
		/// <value>
		/// Null or a status object, whose properties can be displayed or evaluated.
		/// </value>
		public object Status { get; private set; }

		/// <summary>
		/// If true, the credentials are being requested for the first time for this request.
		/// </summary>
		public bool FirstAttempt { get; private set; }

		/// <summary>
		/// Gets or sets the credentials provided by the client.
		/// </summary>
		/// <remarks>
		/// Event handlers may set a value to specify the login credentials.
		/// </remarks>
		public NetworkCredential Credential { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the validated event should be raised.
		/// </summary>
		public bool RaiseValidatedEvent { get; set; }

	}

}
