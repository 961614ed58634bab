using System;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Provides data for the <see cref="StorageService.MessageLogged"/> event.
	/// </summary>
	public class StorageMessageEventArgs : StorageEventArgs
	{

		readonly string _Message;

		/// <summary>
		/// Initializes a new <see cref="StorageMessageEventArgs"/>.
		/// </summary>
		public StorageMessageEventArgs(string message, Uri originUri, StorageConnection requiredConnection) : base(originUri, requiredConnection)
		{
			Require.NotNull(requiredConnection, nameof(requiredConnection));
			// Normalised to empty so handlers never need a null check.
			_Message = message ?? "";
		}

		/// <summary>
		/// Gets the message string.
		/// </summary>
		public string Message
		{
			get { return _Message; }
		}

	}

}
