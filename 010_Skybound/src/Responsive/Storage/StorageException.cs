using System;
using System.Runtime.Serialization;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Represents a download error.
	/// </summary>
	[Serializable]
	public class StorageException : Exception
	{

		/// <summary>
		/// Initializes a new instance of <see cref="StorageException"/>.
		/// </summary>
		/// <param name="status"></param>
		public StorageException(StorageExceptionStatus status)
			: base(status.ToString())
		{
			// Status is not restored by the serialization constructor, so a deserialized instance
			// carries the default status.
			Status = status;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="StorageException"/>.
		/// </summary>
		/// <param name="status"></param>
		/// <param name="message"></param>
		public StorageException(StorageExceptionStatus status, string message)
			: base(message)
		{
			Status = status;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="StorageException"/>.
		/// </summary>
		/// <param name="status"></param>
		/// <param name="message"></param>
		/// <param name="inner"></param>
		public StorageException(StorageExceptionStatus status, string message, Exception inner)
			: base(message, inner)
		{
			Status = status;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="StorageException"/> from serialized data.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected StorageException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Gets the code associated with this exception.
		/// </summary>
		public StorageExceptionStatus Status { get; private set; }

	}

}
