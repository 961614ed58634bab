using System;
using System.Threading;

namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	/// Event arguments for a file browser request.
	/// </summary>
	public class DocFileBrowserEventArgs : DocUriEventArgs
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public DocFileBrowserEventArgs(Uri uri)
			: base(uri, CancellationToken.None)
		{
		}

		/// <summary>
		/// Indicates whether the event was handled. If false, default behavior is applied
		/// after the event is raised.
		/// </summary>
		public bool Handled { get; set; }
	}

	/// <summary>
	/// Event arguments when a tab needs a file location to use when saving
	/// the current document. (This is not raised during dialog-based save.)
	/// </summary>
	public class DocSaveUriEventArgs : DocUriEventArgs
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="loadUri">The uri from which the content was loaded.</param>
		public DocSaveUriEventArgs(Uri loadUri, CancellationToken cancellationToken)
			: base(loadUri, cancellationToken)
		{
		}

		/// <summary>
		/// Gets or sets the save location to use. If this is null, no save is performed;
		/// the processing is considered complete.
		/// </summary>
		public Uri SaveUri { get; set; }

		/// <summary>
		/// Indicates whether the user is explicitly requesting the save-as dialog
		/// to query the location.
		/// </summary>
		public bool ShowSaveDialog { get; set; }
	}
}
