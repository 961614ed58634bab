/*
 * Puts shell storage for a special folder on top of local file access: the folder given at
 * construction is kept unchanged, and paths starting with "::" are treated as emulated items and
 * refused before any other path is passed to the local file operations, which require absolute
 * paths.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Provides storage within an operating shell.
	/// </summary>
	public abstract class ShellStorageConnection : LocalStorageConnection
	{
		private readonly StorageSpecialFolder _SpecialFolder;

		protected ShellStorageConnection(StorageSpecialFolder specialFolder, StorageService service, Uri originUri) :
			base(service, originUri)
		{
			_SpecialFolder = specialFolder;
		}

		public StorageSpecialFolder SpecialFolder
		{ get { return _SpecialFolder; } }

		#region Special Handling

		/// <summary>
		/// A "::" path reports false without touching the disk; other paths get the base class's
		/// recursive delete.
		/// </summary>
		protected override Task<bool> DeleteDirectoryOverride(string path, CancellationToken cancellationToken)
		{
			// we don't support emulated folders
			if (path.StartsWith("::")) return Task.FromResult(false);
			return base.DeleteDirectoryOverride(path, cancellationToken);
		}

		protected override Task<bool> DeleteFileOverride(string path, CancellationToken cancellationToken)
		{
			// we don't support emulated files
			if (path.StartsWith("::")) return Task.FromResult(false);
			return base.DeleteFileOverride(path, cancellationToken);
		}

		/// <summary>
		/// For "::" paths this returns a null task rather than a completed one, unlike the delete
		/// overrides.
		/// </summary>
		protected override Task<byte[]> DownloadFileOverride(string path, CancellationToken cancellationToken)
		{
			// we don't support emulated files
			if (path.StartsWith("::")) return null;
			return base.DownloadFileOverride(path, cancellationToken);
		}

		protected override Task<bool> UploadFileOverride(string path, byte[] data, bool overwrite, CancellationToken cancellationToken)
		{
			// we don't support emulated files
			if (path.StartsWith("::")) return null;
			return base.UploadFileOverride(path, data, overwrite, cancellationToken);
		}

		#endregion
	}
}
