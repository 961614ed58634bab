using System.Net;
using System;
using System.IO;

namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	/// Describes the last load error that occurred on a tab.
	/// </summary>
	public sealed class DocTabLoadError
	{
		readonly Uri _LoadUri;
		readonly DocFileType _FileType;
		readonly string _Message;
		readonly Exception _Error;
		Action<byte[]> _OnRetry;

		/// <summary>
		/// Constructor.
		/// </summary>
		public DocTabLoadError(Uri loadUri, DocFileType fileType, string message, Exception error, Action<byte[]> onRetry)
		{
			// Message is required but the error is not, so a load error can be described without
			// an exception.
			Require.NotNull(loadUri, "loadUri");
			Require.NotNull(fileType, "fileType");
			Require.NotNull(message, "message");
			_LoadUri = loadUri;
			_FileType = fileType;
			_Message = message;
			_Error = error;
			// A null retry action is allowed; it is what makes CanRetry return false.
			_OnRetry = onRetry;
		}

		/// <summary>
		/// The requested uri.
		/// </summary>
		public Uri LoadUri
		{
			get { return _LoadUri; }
		}

		/// <summary>
		/// The file type of the <see cref="LoadUri"/>.
		/// </summary>
		public DocFileType FileType
		{
			get { return _FileType; }
		}

		/// <summary>
		/// A descriptive message of the error.
		/// </summary>
		public string Message
		{
			get { return _Message; }
		}

		/// <summary>
		/// The load error.
		/// </summary>
		public Exception Error
		{
			get { return _Error; }
		}

		/// <summary>
		/// True if the error is caused by a non-existent file; otherwise false.
		/// </summary>
		public bool IsNotFoundError
		{
			get
			{
				// A missing local file or an HTTP 404 response both count as not found; a
				// WebException with no response, or a non-HTTP response, does not.
				return Error is FileNotFoundException || NullSafe.IfNotNull(
					NullSafe.IfNotNull(Error as WebException, e => e.Response as HttpWebResponse), 
					e => e.StatusCode == HttpStatusCode.NotFound
				);
			}
		}

		/// <summary>
		/// Indicates whether the tab supports a retry operation.
		/// </summary>
		public bool CanRetry()
		{
			return _OnRetry != null;
		}

		/// <summary>
		/// Attempts to load the tab again.
		/// </summary>
		/// <param name="optionalData">Optional. If not null, this data is used to guide how the document is loaded.</param>
		public void Retry(byte[] optionalData = null)
		{
			// Retry must be guarded by CanRetry, because a tab without a retry action throws here
			// instead of ignoring the call.
			if (_OnRetry == null)
			{
				throw new NotSupportedException();
			}
			_OnRetry(optionalData);
		}
	}
}
