using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Provides a connection to a local file system store.
	/// </summary>
	public class LocalStorageConnection : StorageConnection
	{
		/// <summary>
		/// Instantiates a new <see cref="LocalStorageConnection" />.
		/// </summary>
		/// <param name="service">The <see cref="LocalStorageService" /> that was used to create this connection.</param>
		/// <param name="originUri">Sets the <see cref="StorageConnection.OriginUri" /> property.</param>
		public LocalStorageConnection(StorageService service, Uri originUri) :
			base(service, originUri)
		{ }

		/// <summary>
		/// Relative paths are refused so results never depend on the process's current directory.
		/// </summary>
		private static string ValidatePathRooted(string path, string argumentName)
		{
			if (!Path.IsPathRooted(path)) throw new ArgumentException(argumentName + " must be an absolute path");
			return path;
		}

		protected override Task<bool> CreateDirectoryOverride(string path, CancellationToken cancellationToken)
		{
			Directory.CreateDirectory(ValidatePathRooted(path, "path"));
			return Task.FromResult(true);
		}

		protected override Task<bool> DeleteDirectoryOverride(string path, CancellationToken cancellationToken)
		{
			// Recursive: the directory's contents are deleted with it.
			Directory.Delete(ValidatePathRooted(path, "path"), true);
			return Task.FromResult(true);
		}

		protected override Task<bool> DeleteFileOverride(string path, CancellationToken cancellationToken)
		{
			File.Delete(ValidatePathRooted(path, "path"));
			return Task.FromResult(true);
		}

		protected override Task<byte[]> DownloadFileOverride(string path, CancellationToken cancellationToken)
		{
			return Task.FromResult(File.ReadAllBytes(ValidatePathRooted(path, "path")));
		}

		protected override Task<bool> ItemExistsOverride(string path, CancellationToken cancellationToken)
		{
			return Task.FromResult(File.Exists(ValidatePathRooted(path, "path")));
		}

		protected override Task<StorageItem[]> GetItemsOverride(string directory, string searchPattern, CancellationToken cancellationToken)
		{
			ValidatePathRooted(directory, "directory");
			// Null means everything; the same pattern filters both directories and files.
			if (searchPattern == null) searchPattern = "*.*";
			var items = new List<StorageItem>();

			// always get the parent folder (..)
			if (Path.GetPathRoot(directory) != directory)
			{
				// A ".." entry is added everywhere except at a drive root. Its path is also "..",
				// not an absolute path.
				items.Add(new StorageItem(this, "..", "..", StorageItemKind.Folder, ""));
			}

			// first add all the directories
			foreach (var dirPath in Directory.GetDirectories(directory, searchPattern))
			{
				Boolean isEmpty = false;
				// Let's not search hidden folders for now.
				if ((new DirectoryInfo(dirPath).Attributes & FileAttributes.Hidden) != 0) continue;

				// Paths starting with \\ (network shares) skip the probe for subfolders, which
				// could be slow, so they always show as not empty.
				if (!dirPath.StartsWith(@"\\"))
				{
					try
					{
						// "Empty" only means there are no subfolders; files are not counted.
						isEmpty = (Directory.GetDirectories(dirPath).Length == 0);
					}
					catch 
					{
						//Problem enumerating directory. do nothing, isEmpty will be set to false.
					}
				}
				// Folder paths get a trailing separator; file paths do not.
				items.Add(new StorageItem(this, Path.GetFileName(dirPath), Service.PathWithSeparator(dirPath), StorageItemKind.Folder, "", isEmpty));
			}

			// then add all the files
			foreach (var filePath in Directory.GetFiles(directory, searchPattern))
			{
				items.Add(new StorageItem(this, Path.GetFileName(filePath), filePath, StorageItemKind.File, ""));
			}

			// return what we got
			return Task.FromResult(items.ToArray());
		}

		protected override Task<bool> MoveDirectoryOverride(string sourcePath, string destPath, CancellationToken cancellationToken)
		{
			Directory.Move(ValidatePathRooted(sourcePath, "sourcePath"), ValidatePathRooted(destPath, "destPath"));
			return Task.FromResult(true);
		}

		protected override Task<bool> MoveFileOverride(string sourcePath, string destPath, CancellationToken cancellationToken)
		{
			File.Move(ValidatePathRooted(sourcePath, "sourcePath"), ValidatePathRooted(destPath, "destPath"));
			return Task.FromResult(true);
		}

		protected override Task<bool> UploadFileOverride(string path, byte[] data, bool overwrite, CancellationToken cancellationToken)
		{
			// make sure it's okay to write
			if (!overwrite && File.Exists(ValidatePathRooted(path, "path")))
			{
				return Task.FromResult(false);
			}
			File.WriteAllBytes(path, data);
			return Task.FromResult(true);
		}
	}
}
