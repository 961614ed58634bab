using System;
using System.Threading.Tasks;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Provides the origin and the events shared by storage connections.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Implements protected methods to allow the events to be raised as needed by derived classes.
	/// </para>
	/// </remarks>
	public abstract class StorageConnectionBase : ThreadSafeDisposable
	{

		/// <summary>
		/// Fixed at construction; events and origin filters compare against this value.
		/// </summary>
		private readonly Uri _OriginUri;

		/// <summary>
		/// Initializes a new <see cref="StorageConnectionBase"/>.
		/// </summary>
		/// <param name="originUri">
		/// The <see cref="T:System.Uri"/> that points to the root of the connected storage medium.
		/// </param>
		protected StorageConnectionBase(Uri originUri)
		{

			Require.NotNull(originUri, nameof(originUri));
			// Relative URIs are rejected because the scheme and origin comparisons used elsewhere
			// need an absolute URI.
			if (!originUri.IsAbsoluteUri)
			{
				throw new ArgumentException("originUri was not absolute.");
			}

			// assign properties
			_OriginUri = originUri;

		}

		/// <summary>
		/// Gets the <see cref="Uri"/> that points to the root of the connected storage medium.
		/// </summary>
		public Uri OriginUri
		{
			get { return _OriginUri; }
		}

		/// <summary>
		/// Occurs when the client needs credentials to complete a request.  Derived types may raise this event as necessary.
		/// </summary>
		public event AsyncEventHandler<StorageCredentialEventArgs> CredentialRequired;

		/// <summary>
		/// Raises the <see cref="CredentialRequired"/> event.
		/// </summary>
		protected virtual Task OnCredentialRequired(StorageCredentialEventArgs e)
		{
			// Returns a task so the raiser can wait for async handlers, for example to read back a
			// credential that a handler set.
			return AsyncEventHandler.Run(CredentialRequired, this, e);
		}

		/// <summary>
		/// Occurs when the client has validated credentials associated with a request.  Derived types may raise this event as necessary.
		/// </summary>
		public event AsyncEventHandler<StorageCredentialEventArgs> CredentialValidated;

		/// <summary>
		/// Raises the <see cref="CredentialValidated"/> event.
		/// </summary>
		protected virtual Task OnCredentialValidated(StorageCredentialEventArgs e)
		{
			return AsyncEventHandler.Run(CredentialValidated, this, e);
		}

		/// <summary>
		/// Occurs when the client encounters an untrusted certificate.  Derived types may raise this event as necessary.
		/// </summary>
		public event AsyncEventHandler<StorageCertificateEventArgs> CertificateUntrusted;

		/// <summary>
		/// Raises the <see cref="CertificateUntrusted"/> event.
		/// </summary>
		protected virtual Task OnCertificateUntrusted(StorageCertificateEventArgs e)
		{
			return AsyncEventHandler.Run(CertificateUntrusted, this, e);
		}

		/// <summary>
		/// Occurs when a modification to the content of remote item has progressed.  Derived types may raise this event as necessary.
		/// </summary>
		public event EventHandler<StorageProgressEventArgs> ProgressUpdated;

		/// <summary>
		/// Raises the <see cref="ProgressUpdated"/> event.
		/// </summary>
		protected virtual void OnProgressUpdated(StorageProgressEventArgs e)
		{
			// Copied to a local so a handler removed on another thread between the check and the
			// call cannot cause a null invocation.
			var handler = ProgressUpdated;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Occurs when the client has received a message from the server.  Derived types may raise this event as necessary.
		/// </summary>
		public event EventHandler<StorageMessageEventArgs> MessageLogged;

		/// <summary>
		/// Raises the <see cref="MessageLogged"/> event.
		/// </summary>
		protected virtual void OnMessageLogged(StorageMessageEventArgs e)
		{
			var handler = MessageLogged;
			if (handler != null)
			{
				handler(this, e);
			}
		}

	}

}
