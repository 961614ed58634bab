/*
 * String constants naming storage operations, each value equal to its field name: creating,
 * deleting and moving directories, deleting, moving, uploading and downloading files, listing
 * items and checking existence.
 */
namespace Skybound.Responsive.Storage {
	public static class StorageOperation {
		public const string CreateDirectory = "CreateDirectory";
		public const string DeleteDirectory = "DeleteDirectory";
		public const string DeleteFile = "DeleteFile";
		public const string DownloadFile = "DownloadFile";
		public const string ItemExists = "ItemExists";
		public const string GetItems = "GetItems";
		public const string MoveDirectory = "MoveDirectory";
		public const string MoveFile = "MoveFile";
		public const string UploadFile = "UploadFile";
	}
}
