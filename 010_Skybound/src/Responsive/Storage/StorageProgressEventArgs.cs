using System;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Provides data for the <see cref="StorageService.ProgressUpdated"/> event.
	/// </summary>
	public class StorageProgressEventArgs : StorageEventArgs
	{
		readonly string _Path;
		readonly long _CurrentProgress;
		readonly long _MaximumProgress;

		/// <summary>
		/// Initializes a new <see cref="StorageProgressEventArgs"/>.
		/// </summary>
		public StorageProgressEventArgs(string path, long currentProgress, long maximumProgress, Uri originUri, StorageConnection requiredConnection) : base(originUri, requiredConnection)
		{
			// Progress is always tied to a live connection, unlike the base class, where the
			// connection is optional.
			Require.NotNull(requiredConnection, nameof(requiredConnection));
			_Path = path;
			_CurrentProgress = currentProgress;
			_MaximumProgress = maximumProgress;
		}

		/// <summary>
		/// The path of the download.
		/// </summary>
		public string Path
		{
			get { return _Path; }
		}

		/// <summary>
		/// The current progress of the download.
		/// </summary>
		public long CurrentProgress
		{
			get { return _CurrentProgress; }
		}

		/// <summary>
		/// The maximum progress of a download
		/// </summary>
		public long MaximumProgress
		{
			get { return _MaximumProgress; }
		}

	}

}
