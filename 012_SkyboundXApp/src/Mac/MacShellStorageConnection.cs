using System;
using System.IO;
using Skybound.Responsive.Storage;

namespace Skybound.XApp.Mac
{
	/// <summary>
	/// A shell connection rooted at one special folder of the Mac: the computer at the file system
	/// root, the network at the mounted volumes, the profile at the user's home folder and the
	/// documents at its Documents folder.
	/// </summary>
	public class MacShellStorageConnection : ShellStorageConnection
	{
		private readonly StorageItem _RootDirectoryItem;

		public MacShellStorageConnection(StorageSpecialFolder specialFolder, StorageService service, Uri originUri)
			: base(specialFolder, service, originUri)
		{
			_RootDirectoryItem = new StorageItem(this, specialFolder.ToString(), service.PathWithSeparator(GetFolderPath(specialFolder)), StorageItemKind.Folder, "");
		}

		private static string GetFolderPath(StorageSpecialFolder specialFolder)
		{
			string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			switch (specialFolder)
			{
				case StorageSpecialFolder.Network:
					return "/Volumes";
				case StorageSpecialFolder.Profile:
					return home;
				case StorageSpecialFolder.Documents:
					return Path.Combine(home, "Documents");
				default:
					return "/";
			}
		}

		public override StorageItem RootDirectoryItem
		{
			get { return _RootDirectoryItem; }
		}

		/// <summary>
		/// A Windows share is a UNC location (file://server/share) or an smb URL.
		/// </summary>
		public static bool IsWindowsShare(Uri uri)
		{
			return uri.IsUnc || uri.Scheme == "smb";
		}
	}
}
