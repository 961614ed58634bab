namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Represents a file stored by a <see cref="StorageService"/>.
	/// </summary>
	public class StorageItem
	{

		/// <summary>
		/// Initializes a new instance of <see cref="StorageItem"/>.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="name"></param>
		/// <param name="path"></param>
		/// <param name="kind"></param>
		/// <param name="media"></param>
		public StorageItem(StorageConnection connection, string name, string path, StorageItemKind kind, string media)
		{
			Connection = connection;
			DisplayName = name;
			Path = path;
			Kind = kind;
			Media = media ?? "";
			// Files can never contain children, whatever noSubFolders says in the other
			// constructor.
			NoSubFolders = (kind == StorageItemKind.File);
		}

		/// <summary>
		/// Initializes a new instance of <see cref="StorageItem"/>.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="name"></param>
		/// <param name="path"></param>
		/// <param name="kind"></param>
		/// <param name="media"></param>
		/// <param name="noSubFolders"></param>
		public StorageItem(StorageConnection connection, string name, string path, StorageItemKind kind, string media, bool noSubFolders)
			: this(connection, name, path, kind, media)
		{
			NoSubFolders = noSubFolders || (kind == StorageItemKind.File);
		}

		/// <summary>
		/// Gets the service connection to the resource.
		/// </summary>
		public StorageConnection Connection { get; private set; }

		/// <summary>
		/// Gets the display name of the resource.
		/// </summary>
		public string DisplayName { get; private set; }

		/// <summary>
		/// Gets the path to the resource.
		/// </summary>
		public string Path { get; private set; }

		/// <summary>
		/// Gets the file name portion of the path.
		/// </summary>
		public string FileName
		{
			// An empty path gives an empty name without asking the service. Requires Connection to
			// be non-null for any other path.
			get { return (Path != "") ? Connection.Service.PathGetFileName(Path) : ""; }
		}

		/// <summary>
		/// Gets whether the resource represents a file, directory, or symbolic link.
		/// </summary>
		public StorageItemKind Kind { get; private set; }

		/// <summary>
		/// Gets whether the resource is allowed to contain other resources.
		/// </summary>
		public bool NoSubFolders { get; private set; }

		/// <summary>
		/// Gets an arbitrary identifier describing the content.
		/// </summary>
		public string Media { get; private set; }

	}

}
