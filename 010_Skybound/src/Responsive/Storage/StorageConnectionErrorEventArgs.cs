using System;

namespace Skybound.Responsive.Storage
{

	/// <summary>
	/// Provides data for the <see cref="StorageService.ConnectionErrorChanged"/> event.
	/// </summary>
	/// <remarks>
	/// The <see cref="Error"/> property is <see langword="null"/> if the connection has no errors to report.
	/// </remarks>
	public class StorageConnectionErrorEventArgs : StorageEventArgs
	{

		/// <summary>
		/// Initializes a new <see cref="StorageConnectionErrorEventArgs"/>.
		/// </summary>
		public StorageConnectionErrorEventArgs(Exception optionalError, Uri originUri) : base(originUri, null)
		{
			// Null means the error has been cleared, not that the value is unknown.
			Error = optionalError;
		}

		/// <summary>
		/// Gets the connection error that occurred during the connectivity test, if an error occurred.
		/// </summary>

		public Exception Error { get; private set; }

	}

}
