using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Represents a connection to a storage medium.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Typically, instances of this class are created from a protocol-specific <see cref="Skybound.Responsive.Storage.StorageService"/> object.
	/// </para>
	/// <para>
	/// Once a <see cref="StorageConnection"/> is returned from the <see cref="Skybound.Responsive.Storage.StorageService.CreateConnection"/> method, it must be disconnected via the <see cref="M:Skybound.Responsive.Storage.StorageConnection.Dispose"/> method when there are no more elements to retrieve.
	/// </para>
	/// </remarks>
	public abstract class StorageConnection : StorageConnectionBase
	{

		/// <summary>
		/// Held only for its path rules: validation, separator handling and the separator character
		/// used when splitting paths all come from this service.
		/// </summary>
		private readonly StorageService _Service;

		/// <summary>
		/// Initializes a new <see cref="Skybound.Responsive.Storage.StorageConnection"/>.
		/// </summary>
		/// <param name="service">
		/// The service associated with this instance of <see cref="Skybound.Responsive.Storage.StorageConnection"/>.
		/// </param>
		/// <param name="originUri">
		/// The <see cref="T:System.Uri"/> that points to the root of the connected storage medium.
		/// </param>
		protected StorageConnection(StorageService service, Uri originUri) : base(originUri)
		{

			// the service is used for path validation and formatting
			_Service = service;

		}

		/// <summary>
		/// Gets a <see cref="StorageService"/> object that was used to create this instance.
		/// </summary>
		public StorageService Service
		{
			get { return _Service; }
		}



		/// <summary>
		/// Increments the reference counter for this instance, which must be eventually balanced later by a call to invoke <see cref="M:Skybound.Responsive.Storage.StorageConnection.Release"/>.
		/// The caller assumes responsibility to eventually release it with a call to <see cref="M:Skybound.Responsive.Storage.StorageConnection.Release"/> to avoid a potential memory leak.
		/// </summary>
		/// <returns>
		/// The same <see cref="StorageConnection"/> instance.  An <see cref="InvalidOperationException"/> is thrown if the instance is disposed.
		/// </returns>
		public StorageConnection Reference()
		{

			// A disposed connection cannot be revived, because Release would otherwise drive the
			// counter from zero back through one and dispose a second time.
			if (IsDisposed) { throw new InvalidOperationException(); }

			// The counter starts at 1 for the creator, so two Reference calls need three Release
			// calls before Dispose runs.
			Interlocked.Increment(ref ReferenceCount);

			return this;

		}

		/// <summary>
		/// Releases the instance after a delay.
		/// </summary>
		/// <param name="millisecondsDelay">
		/// The minimum time to wait before disconnecting.
		/// </param>
		/// <remarks>
		/// Useful for maintaining an open connection for a brief period after finishing working.
		/// </remarks>
		public void ReleaseAfterDelay(int millisecondsDelay)
		{
			// The returned task is not observed; Release runs on a thread-pool continuation once
			// the delay ends, and a negative delay other than -1 makes Task.Delay throw here
			// instead.
			Task.Delay(millisecondsDelay).ContinueWith((task) => { Release(); });
		}

		/// <summary>
		/// Decrements the reference counter and disconnects only when the counter equals zero (all references have been released).
		/// </summary>
		public void Release()
		{
			// Only the caller whose decrement reaches exactly zero disposes. Extra Release calls
			// push the count below zero and never dispose a second time.
			if (Interlocked.Decrement(ref ReferenceCount) == 0)
			{
				Dispose();
			}
		}

		/// <summary>
		/// Aggregate reference counter for each consumer of the instance.  When the counter falls to zero the instance is disposed immediately.
		/// </summary>
		private int ReferenceCount = 1;

		/// <summary>
		/// Disposed the current instance.
		/// </summary>
		protected override void Dispose(bool disposing)
		{

			// reset the reference count
			Interlocked.Exchange(ref ReferenceCount, 0);

			// allow object to finish disposal
			base.Dispose(disposing);

		}

		/// <summary>
		/// Validates the given file name component.
		/// </summary>
		protected string ValidateFileName(string filename)
		{
			// Throws rather than returning false, so every public operation fails its task before
			// the derived override is called.
			if (!Service.PathIsValidFileName(filename))
			{
				throw new StorageException(StorageExceptionStatus.InvalidFileName, string.Format("{0} is not a valid file name", filename));
			}
			return filename;
		}

		/// <summary>
		/// Validates the given directory path.
		/// </summary>
		protected string ValidateDirectoryPath(string directory)
		{
			// The directory is normalised to end in the separator, so cache keys for "a/b" and
			// "a/b/" match the form stored by GetItems.
			return Service.PathWithSeparator(ValidatePath(directory));
		}

		/// <summary>
		/// Validates the given path.
		/// </summary>
		protected string ValidatePath(string path)
		{
			if (!Service.PathIsValidPath(path))
			{
				throw new StorageException(StorageExceptionStatus.InvalidPath, string.Format("{0} is not a valid path", path));
			}
			return path;
		}

		/// <summary>
		/// Validates the given wildcard search pattern.
		/// </summary>
		protected string ValidatePattern(string pattern)
		{
			if (!Service.PathIsValidPattern(pattern))
			{
				throw new StorageException(StorageExceptionStatus.InvalidPattern, string.Format("{0} is not a valid pattern", pattern));
			}
			return pattern;
		}

		/// <summary>
		/// Cache for <see cref="ItemExists"/> operations.
		/// </summary>
		private ConcurrentDictionary<string, bool> ItemExistsCache = new ConcurrentDictionary<string, bool>();

		/// <summary>
		/// Cache for <see cref="GetItems"/> operations.
		/// </summary>
		private ConcurrentDictionary<string, StorageItem[]> GetItemsCache = new ConcurrentDictionary<string, StorageItem[]>();

		/// <summary>
		/// Clears all cached data related directly to the given file path.
		/// </summary>
		protected bool ClearCacheForFile(bool clear, string file)
		{

			if (clear && file != null)
			{

				// remove all cached state related to parent directories (directory items and item existence lookups)
				foreach (var pathname in PathEnumDirectories(file))
				{
					// Walks every ancestor directory, because a created or removed entry changes
					// the cached listing and existence of each parent.
					StorageItem[] directoryItems;
					bool itemExists;
					GetItemsCache.TryRemove(pathname, out directoryItems);
					ItemExistsCache.TryRemove(pathname, out itemExists);
				}

				// remove all cached state about the file itself (directory items and item existence lookups)
				StorageItem[] fileItems;
				bool fileExist;
				// The raw path is used as the key here, so entries stored under a
				// separator-terminated form of the same path are not removed by this call.
				GetItemsCache.TryRemove(file, out fileItems);
				ItemExistsCache.TryRemove(file, out fileExist);

			}

			// Returns the operation's result unchanged so callers can chain it straight from the
			// awaited override.
			return clear;

		}

		/// <summary>
		/// Clears all cached data related directly to the given directory path.
		/// </summary>
		protected bool ClearCacheForDirectory(bool clear, string directory)
		{

			if (clear && directory != null)
			{

				// clear "directory items" cache
				foreach (var key in GetItemsCache.Keys.ToArray())
				{
					if (key.StartsWith(directory))
					{
						StorageItem[] value;
						GetItemsCache.TryRemove(key, out value);
					}
				}

				// clear "file exists" cache
				foreach (var key in ItemExistsCache.Keys.ToArray())
				{
					if (key.StartsWith(directory))
					{
						bool value;
						ItemExistsCache.TryRemove(key, out value);
					}
				}

				// treat this like a normal file (clear parent references)
				ClearCacheForFile(clear, directory);

			}

			return clear;

		}

		/// <summary>
		/// Asynchronously creates a directory.
		/// </summary>
		/// <param name="path">
		/// The path of the directory to create.
		/// </param>
		/// <param name="cancellationToken">
		/// A token to cancel the asynchronous operation.
		/// </param>
		/// <returns>
		/// A <see cref="System.Threading.Tasks.Task{TResult}" /> object representing the asynchronous operation.  If successful, the result of the task will be a <see cref="System.Boolean"/> value indicating whether the directory was created (false if it already exists).
		/// </returns>
		public Task<bool> CreateDirectory(string path, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Validation runs inside the task, so an invalid path yields a faulted task rather
			// than a synchronous throw; the cache is cleared with the caller's unnormalised path.
			return RunTask(async () => ClearCacheForDirectory(await CreateDirectoryOverride(ValidateDirectoryPath(path), cancellationToken), path));
		}

		/// <summary>
		/// When overridden in a derived class, implements behavior for <see cref="M:Skybound.Responsive.Storage.StorageConnection.CreateDirectory"/>.
		/// </summary>
		/// <returns>
		/// True if the directory was created, false if it already exists.
		/// </returns>
		protected virtual Task<bool> CreateDirectoryOverride(string path, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Asynchronously deletes an empty directory.
		/// </summary>
		/// <param name="path">
		/// The path of the directory to delete.
		/// </param>
		/// <returns>
		/// A <see cref="System.Threading.Tasks.Task{TResult}" /> object representing the asynchronous operation.  If successful, the result of the task will be a <see cref="System.Boolean"/> value indicating whether the directory was removed (false if it doesn't exist or is not empty).
		/// </returns>
		public Task<bool> DeleteDirectory(string path, CancellationToken cancellationToken = default(CancellationToken))
		{
			return RunTask(async () => ClearCacheForDirectory(await DeleteDirectoryOverride(ValidateDirectoryPath(path), cancellationToken), path));
		}

		/// <summary>
		/// When overridden in a derived class, implements behavior for <see cref="DeleteDirectory"/>.
		/// </summary>
		/// <returns>
		/// True if the directory was deleted, false if it doesn't exist or is not empty.
		/// </returns>
		protected virtual Task<bool> DeleteDirectoryOverride(string path, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Asynchronously deletes a file.
		/// </summary>
		/// <param name="path">
		/// The path of the file to delete.
		/// </param>
		/// <returns>
		/// A <see cref="System.Threading.Tasks.Task{TResult}" /> object representing the asynchronous operation.  If successful, the result of the task will be a <see cref="System.Boolean"/> value indicating whether the file was removed (false if it doesn't exist).
		/// </returns>
		public Task<bool> DeleteFile(string path, CancellationToken cancellationToken = default(CancellationToken))
		{
			return RunTask(async () => ClearCacheForFile(await DeleteFileOverride(ValidatePath(path), cancellationToken), path));
		}

		/// <summary>
		/// When overridden in a derived class, implements behavior for <see cref="M:Skybound.Responsive.Storage.StorageConnection.DeleteFile"/>.
		/// </summary>
		/// <returns>
		/// True if the file was deleted, false if it doesn't exist.
		/// </returns>
		protected virtual Task<bool> DeleteFileOverride(string path, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Asynchronously downloads a file.
		/// </summary>
		/// <param name="path">
		/// The path of the file to download.
		/// </param>
		/// <returns>
		/// A <see cref="System.Threading.Tasks.Task{TResult}" /> object representing the asynchronous operation.  If successful, the result of the task will be a byte array containing the entire contents of the remote file.
		/// </returns>
		public Task<byte[]> DownloadFile(string path, CancellationToken cancellationToken = default(CancellationToken))
		{
			return RunTask(() => DownloadFileOverride(ValidatePath(path), cancellationToken));
		}

		/// <summary>
		/// When overridden in a derived class, implements behavior for <see cref="DownloadFile"/>.
		/// </summary>
		protected virtual Task<byte[]> DownloadFileOverride(string path, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Asynchronously determines whether a file or directory exists.
		/// </summary>
		/// <param name="path">
		/// The path of the file or directory to check.
		/// </param>
		/// <returns>
		/// A <see cref="System.Threading.Tasks.Task{TResult}" /> object representing the asynchronous operation.  If successful, the result of the task will be a <see cref="System.Boolean"/> value indicating whether the file or directory exists.
		/// </returns>
		public Task<bool> ItemExists(string path, StorageCacheMode cacheMode = StorageCacheMode.AutomaticRefresh, CancellationToken cancellationToken = default(CancellationToken))
		{

			// invalid paths can only return false
			if (!Service.PathIsValidPath(path))
			{
				// Invalid paths are answered without a round trip and without touching the cache.
				return Task.FromResult(false);
			}

			return RunTask(async () =>
			{

				bool result;

				// query the server unless the cache may be used and already holds a value
				if (cacheMode != StorageCacheMode.AutomaticRefresh || !ItemExistsCache.TryGetValue(path, out result))
				{

					// query the server
					result = await ItemExistsOverride(path, cancellationToken);

					// update the cache if it isn't meant to be bypassed
					if (cacheMode != StorageCacheMode.Bypass)
					{
						// Refresh mode still stores the fresh answer; only Bypass leaves the cache
						// untouched.
						ItemExistsCache[path] = result;
					}

				}

				return result;

			});
		}

		/// <summary>
		/// When overridden in a derived class, implements behavior for <see cref="M:Skybound.Responsive.Storage.StorageConnection.ItemExists"/>.
		/// </summary>
		protected virtual Task<bool> ItemExistsOverride(string path, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Asynchronously retrieves all elements in a directory matching the specified search pattern.
		/// </summary>
		/// <param name="directory">
		/// The path of the directory to query.
		/// </param>
		/// <param name="searchPattern">
		/// The wildcard pattern to match against file and directory names.
		/// </param>
		/// <returns>
		/// A <see cref="System.Threading.Tasks.Task{TResult}" /> object representing the asynchronous operation.  If successful, the result of the task will be an array containing all files and/or directories that matched the given pattern.
		/// </returns>
		public Task<StorageItem[]> GetItems(string directory, string searchPattern, StorageCacheMode cacheMode = StorageCacheMode.AutomaticRefresh, CancellationToken cancellationToken = default(CancellationToken))
		{
			return RunTask(async () =>
			{

				StorageItem[] result;
				// Reassigning the captured parameters inside the lambda means the validated,
				// separator-terminated directory is also the cache key checked below.
				directory = ValidateDirectoryPath(directory);
				searchPattern = ValidatePattern(searchPattern);
				// Filtered results hold only a subset of the directory, so they are never served
				// from or stored in the cache.
				bool hasSearchPattern = !string.IsNullOrWhiteSpace(searchPattern);

				// query the server if we are using a search pattern, if the cache may not be used or if it holds no value
				if ((cacheMode != StorageCacheMode.AutomaticRefresh || hasSearchPattern || !GetItemsCache.TryGetValue(directory, out result)))
				{

					// query the server
					result = await GetItemsOverride(directory, searchPattern, cancellationToken);

					// update the cache if it isn't meant to be bypassed and no search pattern was used
					if (cacheMode != StorageCacheMode.Bypass && !hasSearchPattern)
					{
						// PathWithSeparator is applied again on an already normalised path, giving
						// the same key that TryGetValue looked up.
						GetItemsCache[Service.PathWithSeparator(directory)] = result;
					}

				}

				return result;

			});
		}

		/// <summary>
		/// When overridden in a derived class, implements behavior for <see cref="M:Skybound.Responsive.Storage.StorageConnection.GetItems"/>.
		/// </summary>
		protected virtual Task<StorageItem[]> GetItemsOverride(string directory, string searchPattern, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Asynchronously moves the directory and its contents to a new location.
		/// </summary>
		/// <param name="sourcePath">
		/// The path of the directory to move.
		/// </param>
		/// <param name="destPath">
		/// The destination path for the directory.
		/// </param>
		/// <param name="cancellationToken">
		/// A token to cancel the asynchronous operation.
		/// </param>
		/// <returns>
		/// A <see cref="System.Threading.Tasks.Task{TResult}" /> object representing the asynchronous operation.  If successful, the result of the task will be a <see cref="System.Boolean"/> value indicating whether the original directory was removed.
		/// </returns>
		public Task<bool> MoveDirectory(string sourcePath, string destPath, CancellationToken cancellationToken = default(CancellationToken))
		{
			return RunTask(async () =>
			{

				// Both paths are validated before the move; if either is invalid, nothing is moved
				// and the caches are left untouched.
				if (await MoveDirectoryOverride(ValidateDirectoryPath(sourcePath), ValidateDirectoryPath(destPath), cancellationToken))
				{
					// Source and destination trees are both cleared, because listings and
					// existence results under each become stale after a move.
					ClearCacheForDirectory(true, sourcePath);
					ClearCacheForDirectory(true, destPath);
					return true;
				}
				else
				{
					return false;
				}

			});
		}

		/// <summary>
		/// When overridden in a derived class, implements behavior for <see cref="M:Skybound.Responsive.Storage.StorageConnection.MoveDirectory"/>.
		/// </summary>
		protected virtual Task<bool> MoveDirectoryOverride(string sourcePath, string destPath, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Asynchronously moves the specified file to a new location.
		/// </summary>
		/// <param name="sourcePath">
		/// The path of the file to move.
		/// </param>
		/// <param name="destPath">
		/// The destination path for the file.
		/// </param>
		/// <param name="cancellationToken">
		/// A token to cancel the asynchronous operation.
		/// </param>
		/// <returns>
		/// A <see cref="System.Threading.Tasks.Task{TResult}" /> object representing the asynchronous operation.  If successful, the result of the task will be a <see cref="System.Boolean"/> value indicating whether the original file was removed.
		/// </returns>
		public Task<bool> MoveFile(string sourcePath, string destPath, CancellationToken cancellationToken = default(CancellationToken))
		{
			return RunTask(async () =>
			{

				if (await MoveFileOverride(ValidatePath(sourcePath), ValidatePath(destPath), cancellationToken))
				{
					ClearCacheForFile(true, sourcePath);
					ClearCacheForFile(true, destPath);
					return true;
				}
				else
				{
					return false;
				}

			});
		}

		/// <summary>
		/// When overridden in a derived class, implements behavior for <see cref="M:Skybound.Responsive.Storage.StorageConnection.MoveFile"/>.
		/// </summary>
		protected virtual Task<bool> MoveFileOverride(string sourcePath, string destPath, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Asynchronously uploads a file to the remote source.
		/// </summary>
		/// <param name="path">
		/// The path of the file on the <see cref="Skybound.Responsive.Storage.StorageConnection"/> that should be written.
		/// </param>
		/// <param name="data">
		/// The data to be written to the remote file.
		/// </param>
		/// <param name="overwrite">
		/// True to overwrite the remote file if it already exists; otherwise false to fail if the remote file already exists.
		/// </param>
		/// <param name="cancellationToken">
		/// A token to cancel the asynchronous operation.
		/// </param>
		/// <returns>
		/// A <see cref="System.Threading.Tasks.Task{TResult}" /> object representing the asynchronous operation.  If successful, the result of the task will be a <see cref="System.Boolean"/> value indicating whether the operation succeeded.
		/// </returns>
		public Task<bool> UploadFile(string path, byte[] data, bool overwrite, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Checked outside RunTask, so a null buffer throws on the caller's thread instead of
			// faulting the returned task.
			Require.NotNull(data, nameof(data));
			return RunTask(async () => ClearCacheForFile(await UploadFileOverride(ValidatePath(path), data, overwrite, cancellationToken), path));
		}

		/// <summary>
		/// When overridden in a derived class, implements behavior for <see cref="M:Skybound.Responsive.Storage.StorageConnection.UploadFile"/>.
		/// </summary>
		protected virtual Task<bool> UploadFileOverride(string path, byte[] data, bool overwrite, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets the initial directory of this <see cref="StorageConnection"/>.
		/// </summary>
		public virtual string InitialDirectory
		{
			// Null means the provider declares no initial directory; derived classes override
			// this.
			get { return null; }
		}

		/// <summary>
		/// Gets the root <see cref="StorageItem"/> of the provider.
		/// </summary>
		public virtual StorageItem RootDirectoryItem
		{
			get { return null; }
		}

		/// <summary>
		/// Gets the path of the root directory for this provider.
		/// </summary>
		public string RootDirectory
		{
			get
			{
				// Read once so the null test and the Path read use the same item, as the virtual
				// getter may return a new object each time.
				StorageItem item = RootDirectoryItem;
				if (item != null)
				{
					return item.Path;
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Converts a formatted path into an enumeration of all its constituent directories.
		/// </summary>
		/// <param name="storagePath">
		/// The path to enumerate.
		/// </param>
		/// <returns>
		/// A sequence of strings that represent all directories in the path, including the root directory.
		/// </returns>
		public virtual IEnumerable<string> PathEnumDirectories(string storagePath)
		{

			Require.NotNull(storagePath, nameof(storagePath));

			// absolute paths must always start with the root, so long as we've got one
			if (RootDirectory != null)
			{
				// The root is always yielded first, even when the path does not start with it.
				yield return RootDirectory;
			}

			// scan past root directory if one exists
			int start = 0;
			// Prefix test only; a path outside the root is scanned from its start, after the root
			// has still been yielded.
			if (RootDirectory != null && storagePath.StartsWith(RootDirectory))
			{
				start = RootDirectory.Length;
			}

			// scan past any leading separators
			while (start < storagePath.Length && storagePath[start] == Service.PathSeparatorChar) { start++; }

			// enumerate directories
			for (int index = start; index < storagePath.Length; index++)
			{
				if (storagePath[index] == Service.PathSeparatorChar)
				{
					// Each prefix keeps its trailing separator so it matches the normalised form
					// of directory paths. A final segment without a trailing separator is never
					// yielded.
					yield return storagePath.Substring(0, index + 1);
				}
			}

		}

	}

}
