using System;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Represents an origin that manages a shared <see cref="StorageConnection"/> for consumers of the <see cref="StorageService"/>.
	/// </summary>
	internal sealed class StorageOrigin : StorageConnectionBase
	{

		/// <summary>
		/// Initializes a new <see cref="StorageOrigin"/>.
		/// </summary>
		public StorageOrigin(Uri originUri) : base(originUri)
		{
			// Disposal is the single path to the Disconnected state, whether the origin is
			// disposed directly or dissolved when its connection ends.
			Disposed += StorageOrigin_Disposed;
		}

		/// <summary>
		/// The current connection state of the remote server.
		/// </summary>
		private int State;

		/// <summary>
		/// Occurs when the origin's connection state has changed.
		/// </summary>
		public event EventHandler<StorageConnectionStateEventArgs> ConnectionStateChanged;
		private void OnConnectionStateChanged(StorageConnectionStateEventArgs e)
		{
			var handler = ConnectionStateChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Creates a state changed event argument from the current origin's state.
		/// </summary>
		public StorageConnectionStateEventArgs CreateConnectionStateEventArgs()
		{
			// The constructor throws unless the connection is non-null exactly when the state is
			// Ready, so calling this during a transition can fail.
			return new StorageConnectionStateEventArgs((StorageState)State, OriginUri, Connection);
		}

		/// <summary>
		/// The error of the last connection attempt, if any.
		/// </summary>
		private Exception ConnectionError;

		/// <summary>
		/// Occurs when an error in the connectivity test has occurred.
		/// </summary>
		public event EventHandler<StorageConnectionErrorEventArgs> ConnectionErrorChanged;
		private void OnConnectionErrorChanged(StorageConnectionErrorEventArgs e)
		{
			var handler = ConnectionErrorChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Creates an connection error event argument from the current origin's error state.
		/// </summary>
		public StorageConnectionErrorEventArgs CreateConnectionErrorEventArgs()
		{
			return new StorageConnectionErrorEventArgs(ConnectionError, OriginUri);
		}

		/// <summary>
		/// A new or existing connection to this <see cref="StorageOrigin"/>.
		/// </summary>
		private StorageConnection Connection;

		/// <summary>
		/// Cancels an active attempt to connect to the server, if applicable.
		/// </summary>
		private CancellationTokenSource ConnectionCTS;

		/// <summary>
		/// Serializes requests for the connection to this <see cref="StorageOrigin"/>.
		/// </summary>
		private SerialTaskQueue ConnectionQueue = new SerialTaskQueue();

		/// <summary>
		/// Returns a new or existing connection to this origin.
		/// </summary>
		/// <returns>
		/// The connection to this instance, or null if no connection could be made.
		/// </returns>
		public Task<StorageConnection> GetConnectionReference(CancellationToken cancellationToken)
		{

			// Serialised so concurrent callers share one connection attempt instead of racing to
			// create duplicates.
			return ConnectionQueue.EnqueueTask(async () =>
			{

				// if not current connected then connect
				if (Connection == null)
				{

					// indicate connecting state
					Interlocked.Exchange(ref State, (int)StorageState.Connecting);
					// Raised on the queue's thread; consumers that need a UI thread get one
					// through StorageObserver.
					OnConnectionStateChanged(new StorageConnectionStateEventArgs(StorageState.Connecting, OriginUri, null));

					// clear connection error
					if (Interlocked.Exchange(ref ConnectionError, null) != null)
					{
						OnConnectionErrorChanged(new StorageConnectionErrorEventArgs(null, OriginUri));
					}

					// attempt connection
					StorageConnection newConnection = null;
					// Linked so both the caller's token and disposal of the origin can cancel the
					// attempt.
					ConnectionCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
					try
					{
						// The first caller's token governs the whole attempt; callers queued
						// behind it wait for that outcome.
						newConnection = await StorageService.FromScheme(OriginUri.Scheme).CreateConnectionAsync(OriginUri, ConnectionCTS.Token);
					}

					// record the inner exception of an AggregateException
					catch (AggregateException ex)
					{
						Interlocked.Exchange(ref ConnectionError, ex.InnerException);
						OnConnectionErrorChanged(new StorageConnectionErrorEventArgs(ex.InnerException, OriginUri));
					}

					// record all other exceptions
					catch (Exception ex)
					{
						Interlocked.Exchange(ref ConnectionError, ex);
						OnConnectionErrorChanged(new StorageConnectionErrorEventArgs(ex, OriginUri));
					}

					// we allocated a CTS for every connection, canceled or not, so dispose of that
					finally
					{
						var cts = ConnectionCTS;
						if (cts != null)
						{
							// Only disposes the source if disposal of the origin has not already
							// taken it to cancel it.
							if (Interlocked.CompareExchange(ref ConnectionCTS, null, cts) == cts)
							{
								cts.Dispose();
							}
						}
					}

					// if the origin was disposed while we were busy connecting...
					if (State == (int)StorageState.Disconnected)
					{

						// ...cleanup and abort our task, too
						if (newConnection != null)
						{
							newConnection.Dispose();
						}

						// return no connection reference to the caller
						return null;

					}

					// if protocol provider failed to return a connection...
					else if (newConnection == null)
					{

						// ...we treat it like an unreachable server...
						Dispose();

						// ...and do not return a connection reference to our waiting caller
						return null;

					}

					// store the new connection
					Interlocked.Exchange(ref Connection, newConnection);

					// forward the connection's events through this origin
					newConnection.CredentialRequired += CredentialRequiredHandler;
					// Handler names differ only in style; each one forwards the matching event.
					newConnection.CredentialValidated += CredentialRequiredValidated;
					newConnection.CertificateUntrusted += CertificateUntrustedHandler;
					newConnection.ProgressUpdated += ProgressUpdatedHandler;
					newConnection.MessageLogged += MessageLoggedHandler;

					// when that connection is disposed, dissolve the origin
					newConnection.SubscribeDisposed((sender, e) =>
					{

						// dissolve origin
						Dispose();

						// unsubscribe event handlers
						(sender as StorageConnection).CredentialRequired -= CredentialRequiredHandler;
						(sender as StorageConnection).CredentialValidated -= CredentialRequiredValidated;
						(sender as StorageConnection).CertificateUntrusted -= CertificateUntrustedHandler;
						(sender as StorageConnection).ProgressUpdated -= ProgressUpdatedHandler;
						(sender as StorageConnection).MessageLogged -= MessageLoggedHandler;

					});

					// indicate that we're connected
					Interlocked.Exchange(ref State, (int)StorageState.Ready);

					// indicate connected
					OnConnectionStateChanged(new StorageConnectionStateEventArgs(StorageState.Ready, OriginUri, Connection));

				}

				// acquire reference (increment reference counter)
				else
				{
					// The new connection's initial count of 1 belongs to the first caller; each
					// later caller takes one more and must release its own.
					Connection.Reference();
				}

				// return connection
				return Connection;

			});
		}

		/// <summary>
		/// Forwards when the client needs credentials to complete a request for a connection.
		/// </summary>
		private Task CredentialRequiredHandler(object sender, StorageCredentialEventArgs e)
		{
			return OnCredentialRequired(e);
		}

		/// <summary>
		/// Forwards when the client has validated credentials associated with a request from a connection.
		/// </summary>
		private Task CredentialRequiredValidated(object sender, StorageCredentialEventArgs e)
		{
			return OnCredentialValidated(e);
		}

		/// <summary>
		/// Forwards when the client encounters an untrusted certificate from a connection.
		/// </summary>
		private Task CertificateUntrustedHandler(object sender, StorageCertificateEventArgs e)
		{
			return OnCertificateUntrusted(e);
		}

		/// <summary>
		/// Forwards when a modification to the content of remote item has progressed for a connection.
		/// </summary>
		private void ProgressUpdatedHandler(object sender, StorageProgressEventArgs e)
		{
			OnProgressUpdated(e);
		}

		/// <summary>
		/// Forwards when the client has received a message from the server for a connection.
		/// </summary>
		private void MessageLoggedHandler(object sender, StorageMessageEventArgs e)
		{
			OnMessageLogged(e);
		}

		/// <summary>
		/// Disconnects from the server and puts local state machine into a non-connected state.
		/// </summary>
		private void StorageOrigin_Disposed(object sender, EventArgs e)
		{

			// enter the disconnected state
			bool old = Interlocked.Exchange(ref State, (int)StorageState.Disconnected) != (int)StorageState.Disconnected;

			// abort connection attempt, if one is underway
			var cts = ConnectionCTS;
			// CompareExchange makes sure only one thread cancels the source, and that it does so
			// before the connecting thread disposes it.
			if (cts != null)
			{
				if (Interlocked.CompareExchange(ref ConnectionCTS, null, cts) == cts)
				{
					cts.Cancel();
				}
			}

			// detach the connection, if one exists
			StorageConnection sp = Connection;
			// Detached atomically so disposal of the origin and a connection dissolving the origin
			// never both dispose the same connection.
			bool swapped = ((sp != null) && (Interlocked.CompareExchange(ref Connection, null, sp) == sp));

			// if the state changed report the transition to the disconnected state
			if (old)
			{
				// Reported only on the first transition, so repeated disposal raises Disconnected
				// once.
				OnConnectionStateChanged(new StorageConnectionStateEventArgs(StorageState.Disconnected, OriginUri, null));
			}

			// dispose the connection only if this thread detached it
			if (swapped)
			{
				// Disposing the connection fires its Disposed callback, which disposes this origin
				// again; the State exchange above keeps that from reporting a second transition.
				sp.Dispose();
			}

		}

	}

}
