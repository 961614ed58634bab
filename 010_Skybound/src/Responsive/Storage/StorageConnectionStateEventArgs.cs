using System;

namespace Skybound.Responsive.Storage
{

	/// <summary>
	/// Provides data for the <see cref="Skybound.Responsive.Storage.StorageService.ConnectionStateChanged"/> event.
	/// </summary>
	public class StorageConnectionStateEventArgs : StorageEventArgs
	{

		/// <summary>
		/// Initializes a new <see cref="StorageConnectionStateEventArgs"/>.
		/// </summary>
		public StorageConnectionStateEventArgs(StorageState state, Uri originUri, StorageConnection optionalConnection = null) : base(originUri, optionalConnection)
		{

			// live connection is only passed upon opening
			if (state == StorageState.Ready)
			{
				// A Ready notification must carry the live connection so receivers can use it
				// right away.
				if (optionalConnection == null)
				{
					throw new ArgumentNullException("optionalConnection must not be null when the state is equal to StorageState.Ready.");
				}
			}
			else
			{
				// Other states must not carry a connection, so receivers never get one that is
				// connecting or already closed.
				if (optionalConnection != null)
				{
					throw new ArgumentException(nameof(optionalConnection) + " must be null when the state is not equal to StorageState.Ready.");
				}
			}

			// initial state
			State = state;

		}

		/// <summary>
		/// Gets the state of the connection.
		/// </summary>
		public StorageState State { get; private set; }

	}

}
