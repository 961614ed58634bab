using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.Responsive.Storage
{

	/// <summary>
	/// Represents a light-weight object that forwards storage notifications from a given origin to a set of handlers.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This class intentionally does not perform parameter validation.
	/// </para>
	/// </remarks>
	public sealed class StorageObserver : IStorageObserver
	{

		/// <summary>
		/// Null when created on a thread-pool thread or in a console application; handlers then run
		/// on the raising thread.
		/// </summary>
		private readonly SynchronizationContext SyncContext;

		/// <summary>
		/// Initializes a new <see cref="StorageObserver"/>.
		/// </summary>
		/// <param name="forOriginUri">
		/// The <see cref="Uri"/> from which notifications are allowed.
		/// </param>
		public StorageObserver(Uri forOriginUri, EventHandler<StorageConnectionStateEventArgs> connectionStateChanged = null, EventHandler<StorageConnectionErrorEventArgs> connectionErrorChanged = null, AsyncEventHandler<StorageCredentialEventArgs> credentialRequired = null, AsyncEventHandler<StorageCredentialEventArgs> credentialValidated = null, AsyncEventHandler<StorageCertificateEventArgs> certificateUntrusted = null, EventHandler<StorageProgressEventArgs> progressUpdated = null, EventHandler<StorageMessageEventArgs> messageLogged = null)
		{

			// capture the synchronization context of the creating thread
			// we use this to allow consumers to modify controls among other things, directly from event handlers called from this instance
			SyncContext = SynchronizationContext.Current;

			// initial properties and events
			ForOriginUri = forOriginUri;
			// Any handler may be null; the Raise methods skip null handlers, so unused
			// notifications cost nothing.
			_ConnectionStateChanged = connectionStateChanged;
			_ConnectionErrorChanged = connectionErrorChanged;
			_CredentialRequired = credentialRequired;
			_CredentialValidated = credentialValidated;
			_CertificateUntrusted = certificateUntrusted;
			_ProgressUpdated = progressUpdated;
			_MessageLogged = messageLogged;


		}

		/// <summary>
		/// The <see cref="Uri"/> from which notifications are allowed.
		/// </summary>
		private readonly Uri ForOriginUri;

		/// <summary>
		/// Occurs when the reachable-unreachable state changes for a storage connection.
		/// </summary>
		private readonly EventHandler<StorageConnectionStateEventArgs> _ConnectionStateChanged;
		/// <summary>
		/// Public methods match the handler signatures, so they can be attached directly as event
		/// handlers.
		/// </summary>
		public void ConnectionStateChanged(object sender, StorageConnectionStateEventArgs e)
		{
			Raise(_ConnectionStateChanged, sender, e);
		}

		/// <summary>
		/// Occurs when the connectivity test indicates difficulties in making requests for a storage connection.
		/// </summary>
		private readonly EventHandler<StorageConnectionErrorEventArgs> _ConnectionErrorChanged;

		public void ConnectionErrorChanged(object sender, StorageConnectionErrorEventArgs e)
		{
			Raise(_ConnectionErrorChanged, sender, e);
		}

		/// <summary>
		/// Occurs when the client needs credentials to complete a request for a storage connection.
		/// </summary>
		private readonly AsyncEventHandler<StorageCredentialEventArgs> _CredentialRequired;
		public Task CredentialRequired(object sender, StorageCredentialEventArgs e)
		{
			return Raise(_CredentialRequired, sender, e);
		}

		/// <summary>
		/// Occurs when the client has validated credentials associated with a request for a storage connection
		/// </summary>
		private readonly AsyncEventHandler<StorageCredentialEventArgs> _CredentialValidated;
		public Task CredentialValidated(object sender, StorageCredentialEventArgs e)
		{
			return Raise(_CredentialValidated, sender, e);
		}

		/// <summary>
		/// Occurs when the client encounters an untrusted certificate for a storage connection.
		/// </summary>
		private readonly AsyncEventHandler<StorageCertificateEventArgs> _CertificateUntrusted;
		public Task CertificateUntrusted(object sender, StorageCertificateEventArgs e)
		{
			return Raise(_CertificateUntrusted, sender, e);
		}

		/// <summary>
		/// Occurs when a modification to the content of remote item has progressed for a storage connection.
		/// </summary>
		private readonly EventHandler<StorageProgressEventArgs> _ProgressUpdated;
		public void ProgressUpdated(object sender, StorageProgressEventArgs e)
		{
			Raise(_ProgressUpdated, sender, e);
		}

		/// <summary>
		/// Occurs when the client has received a message from the server for a storage connection.
		/// </summary>
		private readonly EventHandler<StorageMessageEventArgs> _MessageLogged;
		public void MessageLogged(object sender, StorageMessageEventArgs e)
		{
			Raise(_MessageLogged, sender, e);
		}

		/// <summary>
		/// A synchronous (non-blocking) version of <see cref="Raise{TEventArgs}(AsyncEventHandler{TEventArgs}, object, TEventArgs)"/>.
		/// </summary>
		/// <typeparam name="TEventArgs">
		/// The type of <see cref="StorageEventArgs"/> to expect.
		/// </typeparam>
		/// <param name="handler">
		/// The event handler to raise.  If null, no action is performed.
		/// </param>
		/// <param name="sender">
		/// The object that raised the event.
		/// </param>
		/// <param name="e">
		/// The event arguments to pass.
		/// </param>
		private void Raise<TEventArgs>(EventHandler<TEventArgs> handler, object sender, TEventArgs e) where TEventArgs : StorageEventArgs
		{

			// procced only if there is a handler to raise with an original URI that passes the configured filter
			if (handler != null && StorageService.HasOrigin(e.OriginUri, ForOriginUri))
			{

				// post to original synchronization context if one exists
				if (SyncContext != null && SyncContext != SynchronizationContext.Current)
				{
					// Post does not wait, so the raiser continues before the handler runs and
					// cannot observe its effects.
					SyncContext.Post((_) => handler(sender, e), null);
				}

				// otherwise raise on the same thread
				else
				{
					// Already on the captured context, so the handler is invoked directly to avoid
					// a needless post.
					handler(sender, e);
				}

			}

		}

		/// <summary>
		/// An asynchronous version of <see cref="Raise{TEventArgs}(EventHandler{TEventArgs}, object, TEventArgs)"/>.
		/// </summary>
		/// <typeparam name="TEventArgs">
		/// The type of <see cref="StorageEventArgs"/> to expect.
		/// </typeparam>
		/// <param name="handler">
		/// The event handler to raise.  If null, no action is performed.
		/// </param>
		/// <param name="sender">
		/// The object that raised the event.
		/// </param>
		/// <param name="e">
		/// The event arguments to pass.
		/// </param>
		/// <returns>
		/// A <see cref="Task"/> that completes when the event has completed all of its handlers.
		/// </returns>
		private async Task Raise<TEventArgs>(AsyncEventHandler<TEventArgs> handler, object sender, TEventArgs e) where TEventArgs : StorageEventArgs
		{

			// procced only if there is a handler to raise with an original URI that passes the configured filter
			if (handler != null && StorageService.HasOrigin(e.OriginUri, ForOriginUri))
			{

				// post to original synchronization context if one exists
				if (SyncContext != null && SyncContext != SynchronizationContext.Current)
				{

					// set up a task that completes when the event handler, raised on the target synchronization context, has completed
					TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();
					// The async handler must start on the captured context; the completion source
					// carries its result back to the awaiting raiser.
					SyncContext.Post((_) =>
					{
						handler(sender, e).ContinueWith((task) =>
						{
							if (task.IsFaulted)
							{
								// SetException wraps the AggregateException again, so awaiting
								// rethrows that aggregate instead of the handler's own exception.
								tcs.SetException(task.Exception);
							}
							else if (task.IsCanceled)
							{
								tcs.TrySetCanceled();
							}
							else
							{
								// The int result is a placeholder, because the non-generic
								// TaskCompletionSource is not available in .NET 4.5.
								tcs.TrySetResult(0);
							}
						});
					}, null);

					// wait for the task to complete
					await tcs.Task;

				}

				// otherwise raise on the same thread
				else
				{
					// The handler's own task is awaited directly, so its exception reaches the
					// caller unwrapped.
					await handler(sender, e);
				}

			}

		}

	}

}
