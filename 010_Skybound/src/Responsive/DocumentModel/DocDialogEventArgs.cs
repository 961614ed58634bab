using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	/// Arguments to a dialog.
	/// </summary>
	public abstract class DocUriEventArgs : AsyncCancellableEventArgs
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="uri">The requested URI.</param>
		public DocUriEventArgs(Uri uri, CancellationToken cancellationToken)
			: base(cancellationToken)
		{
			// Uri stays settable so a handler can redirect the request to another location.
			Uri = uri;
		}

		/// <summary>
		/// The uniform resource indicator requested by the event.
		/// </summary>
		public Uri Uri { get; set; }
	}

	/// <summary>
	/// Arguments to a dialog.
	/// </summary>
	public class DocDialogEventArgs : DocUriEventArgs
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="uri">The requested URI.</param>
		/// <param name="fileTypes">The ordered list of possible file types.</param>
		public DocDialogEventArgs(Uri uri, IEnumerable<DocFileType> fileTypes, CancellationToken cancellationToken)
			: base(uri, cancellationToken)
		{
			// Null file types are dropped and the sequence is copied to a list, so FileTypes is
			// never null and later changes to the caller's sequence are not seen.
			FileTypes = NullSafe.EmptyIfNull(fileTypes).Where(fa => fa != null).ToList();
		}

		/// <summary>
		/// The list of possible file types, from which the user must select one.
		/// </summary>
		public IEnumerable<DocFileType> FileTypes { get; private set; }

		/// <summary>
		/// The strongly-typed response to the dialog.
		/// </summary>
		public DocDialogResult DialogResult { get; set; }
	}

	/// <summary>
	/// Arguments to <see cref="DocTab.SaveDialogRequested"/>.
	/// </summary>
	public class DocSaveDialogEventArgs : DocDialogEventArgs
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="saveUri">The requested URI.</param>
		/// <param name="fileTypes">The ordered list of possible file types.</param>
		/// <param name="isCopy">True if this save request is for a copy.</param>
		public DocSaveDialogEventArgs(Uri saveUri, IEnumerable<DocFileType> fileTypes, bool isCopy, CancellationToken cancellationToken)
			: base(saveUri, fileTypes, cancellationToken)
		{
			// IsCopy is fixed at construction; handlers read it but cannot change it.
			IsCopy = isCopy;
		}

		/// <summary>
		/// True if this save request is for a copy.
		/// </summary>
		public bool IsCopy { get; private set; }
	}

	/// <summary>
	/// Arguments to a dialog.
	/// </summary>
	public class DocAlertEventArgs : DocUriEventArgs
	{
		readonly DocAlertMessage _AlertMessage;
		readonly Exception _Error;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="uri">The URI for <see cref="DocUriEventArgs.Uri"/>.</param>
		/// <param name="alertMessage">The message that caused this event.</param>
		/// <param name="error">The relevant error, or null for none.</param>
		public DocAlertEventArgs(Uri uri, DocAlertMessage alertMessage, Exception error, CancellationToken cancellationToken)
			: base(uri, cancellationToken)
		{
			_AlertMessage = alertMessage;
			_Error = error;
		}

		/// <summary>
		/// The alert message.
		/// </summary>
		public DocAlertMessage AlertMessage
		{
			get { return _AlertMessage; }
		}

		/// <summary>
		/// The relevant error, or null for none.
		/// </summary>
		public Exception Error
		{
			get { return _Error; }
		}

		/// <summary>
		/// Gets the possible <see cref="DocDialogResult"/>s for this message.
		/// </summary>
		/// <remarks>
		/// If no results are possible, the alert is purely informational.
		/// </remarks>
		public IEnumerable<DocDialogResult> PossibleResults
		{
			get
			{
				// The result set depends only on AlertMessage; a message not listed here yields an
				// empty array, which makes the alert purely informational.
				switch (AlertMessage)
				{
					case DocAlertMessage.AskSaveChanges:
						// Yes saves, No continues without saving and Cancel aborts, so all three
						// must be offered.
						return new[] { DocDialogResult.Yes, DocDialogResult.No, DocDialogResult.Cancel };
					case DocAlertMessage.AskDiscardChanges:
						return new[] { DocDialogResult.OK, DocDialogResult.Cancel };
					case DocAlertMessage.OpenFailed:
					case DocAlertMessage.SaveFailed:
					case DocAlertMessage.SaveSucceeded:
						return new[] { DocDialogResult.OK };
					case DocAlertMessage.OverwriteOpenDocument:
						return new[] { DocDialogResult.Yes, DocDialogResult.Cancel };
					default:
						// A new empty array is returned rather than null so callers can enumerate
						// without a null check.
						return new DocDialogResult[0];
				}
			}
		}

		/// <summary>
		/// The response to the open or load dialog.
		/// </summary>
		public DocDialogResult DialogResult { get; set; }
	}

	/// <summary>
	/// Message delivered when a tab needs some information (e.g., authentication or encoding)
	/// from the user.
	/// </summary>
	public class DocAsyncRequestEventArgs : DocUriEventArgs
	{
		readonly DocFileType _FileType;
		byte[] _Data;

		/// <summary>
		/// Constructor.
		/// </summary>
		public DocAsyncRequestEventArgs(Uri uri, byte[] data, DocFileType fileType, CancellationToken cancellationToken)
			: base(uri, cancellationToken)
		{
			// Data goes through the setter and stays writable, so a handler can replace the
			// content before it is loaded.
			Data = data;
			_FileType = fileType;
		}

		/// <summary>
		/// The file type of the <see cref="DocUriEventArgs.Uri"/>.
		/// </summary>
		public DocFileType FileType
		{
			get { return _FileType; }
		}

		/// <summary>
		/// The content of the file to be loaded.
		/// </summary>
		public byte[] Data
		{
			get { return _Data; }
			set { _Data = value; }
		}

		/// <summary>
		/// The versioned state associated with this request, or null for none.
		/// </summary>
		public IDocVersionedState VersionedState { get; set; }

		/// <summary>
		/// True if the requested operation handled; false if the default behavior is expected
		/// to handle it instead.
		/// </summary>
		public bool Handled { get; set; }
	}

	/// <summary>
	/// Message delivered when a tab needs to determine the document type from the uri.
	/// </summary>
	public class DocFileTypeEventArgs : DocUriEventArgs
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public DocFileTypeEventArgs(Uri uri, CancellationToken cancellationToken)
			: base(uri, cancellationToken)
		{
		}

		/// <summary>
		/// The file type of the <see cref="DocUriEventArgs.Uri"/>.
		/// </summary>
		public DocFileType FileType
		{
			// Left unset, FileType is null, which tells the raiser that no handler chose a type.
			get;
			set;
		}
	}
}
