using System;

namespace Skybound.Responsive.Storage
{

	/// <summary>
	/// Provides data for events related to storage media.
	/// </summary>
	public class StorageEventArgs : EventArgs
	{

		/// <summary>
		/// Initializes a new <see cref="StorageEventArgs"/>.
		/// </summary>
		public StorageEventArgs(Uri originUri, StorageConnection optionalConnection = null)
		{
			// Every notification needs an origin, because observers filter on it.
			Require.NotNull(originUri, nameof(originUri));
			OriginUri = originUri;
			Connection = optionalConnection;
		}

		/// <summary>
		/// Gets the <see cref="Uri"/> that specifies the storage connection from which the event was raised.
		/// </summary>
		public Uri OriginUri { get; private set; }

		/// <summary>
		/// Gets the live <see cref="StorageConnection"/> object associated with the notification, if available.
		/// </summary>
		public StorageConnection Connection { get; private set; }

	}

}
