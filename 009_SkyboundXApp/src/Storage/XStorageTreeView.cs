/*
 * Shows the folders of a storage connection, and optionally its files, as a tree of nodes.
 * SetConnection clears the tree, detaches and releases any previous connection, then loads the
 * start directory and builds or reuses nodes for each of its ancestors so the tree opens down to
 * it. Folder nodes load their children when expanded, or when first selected if they were created
 * during that ancestor walk. Listings are merged into existing node lists by binary search over a
 * sorted order, so unchanged nodes are kept and stale ones removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Responsive.Storage;

namespace Skybound.XApp.Storage
{
	public class XStorageTreeView : XTreeView
	{
		public XStorageTreeView()
		{
		}

		public StorageConnection Connection
		{
			get { return _Connection; }
		}
		
		/// <summary>
		/// Order matters: the old connection's pending loads and disposed subscription are
		/// cancelled before its reference is released, and the new reference is taken before
		/// loading starts. A null connection leaves the tree empty.
		/// </summary>
		public async Task SetConnection(StorageConnection connection, string defaultDirectory,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			if (connection != null && connection.RootDirectory == null && defaultDirectory == null)
			{
				throw new ArgumentNullException("defaultDirectory", "'defaultDirectory' is required when 'connection' does not have a RootDirectory.");
			}

			ClearSelection();
			Nodes.Clear();

			if (_Connection != null)
			{
				var disposeSubscriptionAction = ConnectionDisposeSubscription;
				if (disposeSubscriptionAction != null)
				{
					ConnectionDisposeSubscription = null;
					disposeSubscriptionAction();
				}

				_Connection.Release();
				_Connection = null;
			}

			if (connection == null)
			{
				return;
			}

			// The linked source lets either the caller's token or this view cancel loads still in
			// flight, the view doing so when the connection is replaced or disposed.
			var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			var disposedSubscription = connection.SubscribeDisposed((a, b) =>
			{
				cancellationSource.Cancel();

				ClearSelection();
				Nodes.Clear();
			});
			// Replacing the connection later runs this to cancel pending loads and unsubscribe
			// from the disposed notification.
			ConnectionDisposeSubscription = () =>
			{
				cancellationSource.Cancel();
				disposedSubscription();
			};

			_Connection = connection.Reference();
			await ReinitializeConnection(connection, defaultDirectory, cancellationSource.Token);
		}

		private async Task ReinitializeConnection(StorageConnection connection, string defaultDirectory,
			CancellationToken cancellationToken)
		{
			var reinitialize = false;
			// The start directory falls back from the argument to the connection's initial
			// directory and then to its root.
			var firstDirectory = defaultDirectory ?? connection.InitialDirectory ?? connection.RootDirectory;

			try
			{
				var items = await connection.GetItems(firstDirectory, null, cacheMode: StorageCacheMode.AutomaticRefresh,
					cancellationToken: cancellationToken);

				// The await may finish after the view has left its window or after the connection
				// was replaced, and then the result is dropped.
				if (Window == null || Window.IsDisposed || cancellationToken.IsCancellationRequested)
				{
					return;
				}

				if (items != null)
				{
					var grid = (XView)await AddAncestorsFor(connection, firstDirectory);
					// If the returned container sits inside a tree node, focus moves to the first
					// child of that parent view; otherwise it moves to the container's own first
					// child.
					if (grid.ParentView is XTreeNode)
					{
						grid.ParentView.FocusFirstChild();
					}
					else
					{
						grid.FocusFirstChild();
					}
				}
			}
			catch (Exception e)
			{
				// A cancelled load adds no error node.
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}

				// Only access-denied errors climb to the parent folder; any other failure of a load
				// that still applies, or a denial at the root, shows an error node instead.
				if (e is StorageException && (e as StorageException).Status == StorageExceptionStatus.AccessDenied)
				{
					Console.WriteLine(e.Message);

					// The connection's initial directory was inaccessible, so we'll just try to access its parent directory instead.
					if (connection.RootDirectory == null || firstDirectory == connection.RootDirectory)
					{
						Nodes.Add(CreateNodeForError(e));
					}
					else
					{
						reinitialize = true;
					}
				}
				else
				{
					Nodes.Add(CreateNodeForError(e));
				}
			}

			// Climbing repeats recursively, trying each containing directory in turn until a load
			// succeeds or the root itself is denied.
			if (reinitialize)
			{
				// Trailing slashes or backslashes are trimmed before asking for the containing
				// directory.
				var parentDirectory = connection.Service.PathGetDirectory(firstDirectory.TrimEnd('\\', '/'));
				await ReinitializeConnection(connection, parentDirectory, cancellationToken);
			}
		}

		private async Task<IXTreeNodeContainer> AddAncestorsFor(StorageConnection connection, string storagePath)
		{
			Require.NotNull(connection, "connection");
			Require.NotNull(storagePath, "storagePath");

			storagePath = connection.Service.PathWithSeparator(storagePath);
			// Shell connections for Computer, Desktop or Documents, or a start at the root, reuse
			// and refresh nodes already in the tree. Any other path gets a new chain of ancestor
			// nodes, each nested under the previous one.
			var updateAncestors = IsShellConnectionForFolder(connection, StorageSpecialFolder.Computer) ||
				IsShellConnectionForFolder(connection, StorageSpecialFolder.Desktop) || 
				IsShellConnectionForFolder(connection, StorageSpecialFolder.Documents) || storagePath == connection.RootDirectory;

			IXTreeNodeContainer grid = this;
			foreach (var parentDirectory in connection.PathEnumDirectories(storagePath))
			{
				if (updateAncestors)
				{
					var matchingNode = grid.Nodes.FirstOrDefault(node => (node.DataItem as StorageItem).Path == parentDirectory);
					if (matchingNode != null)
					{
						matchingNode.DisclosureTriangle.IsOpen = true;
						grid = matchingNode;
					}
					else if (grid != this)
					{
						break;
					}

					var nodes = grid.Nodes;
					var items = await connection.GetItems(parentDirectory, null, cacheMode: StorageCacheMode.AutomaticRefresh);
					UpdateNodeCollection(nodes, items, connection.InitialDirectory);
				}
				else
				{
					// A one-character path such as a lone separator is kept as is, so trimming
					// cannot empty it.
					var trimmedParentDirectory = parentDirectory.Length == 1 ? parentDirectory : parentDirectory.TrimEnd(connection.Service.PathSeparatorChar);
					var storageItem = parentDirectory == connection.RootDirectory ? connection.RootDirectoryItem : new StorageItem(connection,
						connection.Service.PathGetFileName(trimmedParentDirectory), trimmedParentDirectory,
						StorageItemKind.Folder, "");
					var node = CreateNodeForItem(storageItem);

					grid.Nodes.Insert(GetSortedInsertIndex(grid, storageItem), node);
					// The node was created without a listing; this mark makes its first selection
					// load its children, and its lazy expansion handler skips marked nodes.
					node.SetProperty(RefreshOnClickProperty, true, false);
					node.DisclosureTriangle.IsOpen = true;

					grid = node;
				}
			}

			return grid;
		}

		/// <summary>
		/// Returns the index before the first node of the same kind with a greater display name, or
		/// before the first file when inserting a folder, and otherwise the end. For example,
		/// folder b among [folder a, file c] goes at index 1.
		/// </summary>
		private int GetSortedInsertIndex(IXTreeNodeContainer grid, StorageItem item)
		{
			for (var i = 0; i < grid.Nodes.Count; i++)
			{
				var compareItem = grid.Nodes[i].DataItem as StorageItem;
				if (compareItem != null)
				{
					if (compareItem.Kind == item.Kind && string.Compare(compareItem.DisplayName, item.DisplayName) > 0)
					{
						return i;
					}
					if (compareItem.Kind == StorageItemKind.File && item.Kind == StorageItemKind.Folder)
					{
						return i;
					}
				}
			}

			return grid.Nodes.Count;
		}

		private static bool IsShellConnectionForFolder(StorageConnection connection, StorageSpecialFolder folder)
		{
			return (connection as ShellStorageConnection).IfNotNull(shellConnection =>
			{
				// Matches the shell URI host against the lower-cased enum name, for example
				// Desktop against host desktop.
				return shellConnection.OriginUri.Host == folder.ToString().ToLowerInvariant();
			});
		}

		private XTreeNode CreateNodeForItem(StorageItem storageItem)
		{
			// Root items get no expansion placeholder and are shifted left by the triangle's
			// width. Other folders that may have subfolders get a placeholder child so they can
			// expand.
			var isTopLevel = storageItem.Path == storageItem.Connection.RootDirectory;

			var node = new XTreeNode
			{
				DataItem = storageItem,
				ColumnViews =
				{
					new XTextItem
					{
						Text = storageItem.DisplayName,
						Image = GetIcon(storageItem)
					}
				}
			};

			if (!storageItem.NoSubFolders && !isTopLevel)
			{
				node.ExpandableChild = new XView();
				node.DisclosureTriangle.Hidden = false;
				node.InitializeChildNodes += async (a, b) =>
					{
						// The child is still the placeholder XView only before the first load, so
						// expansion lists the folder once. Marked nodes are left to
						// OnPrimaryNodeChanged.
						if (node.ExpandableChild.IfNotNull(child => child.GetType() == typeof(XView)) &&
							!node.GetProperty(RefreshOnClickProperty, false))
						{
							await RefreshChildNodes(node, node.DataItem as StorageItem, false, false);
						}
					};
			}
			else if (isTopLevel)
			{
				node.LayoutMargin = new Padding32(-(int)node.DisclosureTriangle.Width, 0, 0, 0);
			}

			// Keeps each row at least as tall as the disclosure triangle.
			node.ColumnViews[0].GetCompressedSizeAdvice += (_, e, p) => Size32.Max(new Size32(0, (int)node.DisclosureTriangle.Height), p(_, e));
			return node;
		}

		private XTreeNode CreateNodeForError(Exception error)
		{
			var alertItem = new XTextItem
			{
				Text = error.Message,
				Image = XAlertIcons.WarningSmall
			};

			alertItem.KeyDown += async (sender, e) =>
			{
				// Shift+F1 on an error node copies the full exception text to the clipboard.
				if (!e.Handled && e.Key == Key.F1 && e.KeyModifiers == KeyModifiers.Shift)
				{
					e.Handled = true;
					XPlatform.Current.ClipboardText = error.ToString();
					await XAlert.Show(this, "Error data has been copied to the clipboard.", "Error Data", XAlertIcon.Info);
				}
			};

			return new XTreeNode
			{
				ColumnViews = { alertItem }
			};
		}

		private static IXImage GetIcon(StorageItem item)
		{
			if (item.Kind == StorageItemKind.File)
			{
				return XStorageIcons.File;
			}

			// Folder icons depend on the media string. FTP shows a site icon only at path /, with
			// plain folder icons below it.
			switch(item.Media)
			{
				case "Computer":
					return XStorageIcons.Computer;
				case "Fixed":
					return XStorageIcons.Drive;
				case "FTP":
					if (item.Path != "/") return XStorageIcons.Folder;
					return XStorageIcons.FtpSite;
				case "Network":
					return XStorageIcons.SharedFolder;
				case "Optical":
					return XStorageIcons.Optical;
				case "Removable":
					return XStorageIcons.Drive;
				default:
					return XStorageIcons.Folder;
			}
		}

		private async Task RefreshChildNodes(IXTreeNodeContainer container, StorageItem storageItem, bool isTopLevel, bool forceRefresh)
		{
			StorageItem[] items = null;

			try
			{
				// An explicit refresh uses AlwaysRefresh to bypass cached listings, while expanding
				// a node uses AutomaticRefresh.
				var cacheMode = forceRefresh ? StorageCacheMode.AlwaysRefresh : StorageCacheMode.AutomaticRefresh;
				items = await storageItem.Connection.GetItems(storageItem.Path, null, cacheMode: cacheMode);
			}
			catch (Exception e)
			{
				// A failed load replaces all the children with a single error node.
				container.Nodes.Clear();
				container.Nodes.Add(CreateNodeForError(e));
			}

			if (items != null)
			{
				UpdateNodeCollection(container.Nodes, items, storageItem.Connection.InitialDirectory);

				// An expanded folder that turns out to be empty hides its disclosure triangle.
				if (container is XTreeNode && container.Nodes.Count == 0)
				{
					(container as XTreeNode).DisclosureTriangle.Hidden = true;
				}
			}
		}

		private void UpdateNodeCollection(IList<XTreeNode> nodes, StorageItem[] items, string connectionInitialDirectory)
		{
			// Error nodes carry no storage item and are replaced by the new listing.
			for (var i = nodes.Count - 1; i >= 0; i--)
			{
				if (!(nodes[i].DataItem is StorageItem))
				{
					nodes.RemoveAt(i);
				}
			}

			if (items == null || items.Length == 0)
			{
				for (var i = nodes.Count - 1; i >= 0; i--)
				{
					if (!IsParentOfInitialFolder(connectionInitialDirectory, nodes[i]))
					{
						nodes.RemoveAt(i);
					}
				}

				return;
			}

			// The binary search below assumes the nodes follow this same order: folders before
			// files when FoldersAboveFiles is set, and otherwise, or within one kind, by path.
			Comparison<StorageItem> itemComparison = (a, b) => 
				FoldersAboveFiles && a.Kind != b.Kind ? a.Kind == StorageItemKind.File ? 1 : -1 : string.Compare(a.Path, b.Path, StringComparison.CurrentCulture);

			Array.Sort(items, itemComparison);

			var itemsConnection = items[0].Connection;
			// At top level the connection's root item is put first, except for the Computer shell.
			// For the Documents shell this happens only when the listing is a lone .. entry.
			if (nodes == Nodes && !IsShellConnectionForFolder(itemsConnection, StorageSpecialFolder.Computer))
			{
				if (!IsShellConnectionForFolder(itemsConnection, StorageSpecialFolder.Documents) || items.Length == 0 ||
					(items.Length == 1 && items[0].FileName == "..")) // Special case for Windows Special folder Documents which does not return a first item ".."
				{
					var list = items.ToList();
					list.Insert(0, itemsConnection.RootDirectoryItem);
					items = list.ToArray();
				}
			}

			// If a node is missing because it was deleted, we cannot rely on binary search result in order to find
			// what nodes need to be created, we have to keep track ourselves.
			var suspendToken = SuspendLayout();
			// An empty list is filled by appending each item in sorted order without searching.
			var isNodesCollectionEmpty = nodes.Count == 0;
			var keptNodes = new Dictionary<XTreeNode, bool>();

			foreach (var item in items)
			{
				if (item.FileName == "." || item.FileName == "..") continue;
				if (item.Kind == StorageItemKind.File && !ShowFiles) continue;

				if (isNodesCollectionEmpty)
				{
					nodes.Add(CreateNodeForItem(item));
				}
				else
				{
					// When the item is absent, ~index is the insertion point. With paths [a, c]
					// and key b the search ends at low index 1 and returns -2, so the node goes in
					// at 1.
					var index = BinarySearch(nodes, 0, nodes.Count, item,
						(row, key) => itemComparison(row.DataItem as StorageItem, key));

					if (index < 0)
					{
						var node = CreateNodeForItem(item);
						// New nodes are recorded too, so the count check below finds only nodes
						// that are missing from the listing.
						keptNodes[node] = true;
						nodes.Insert(~index, node);
					}
					else
					{
						keptNodes[nodes[index]] = true;
					}

				}
			}

			// remove missing nodes
			if (!isNodesCollectionEmpty && keptNodes.Count != nodes.Count)
			{
				for (var i = nodes.Count - 1; i >= 0; i--)
				{
					// Nodes not in the listing are removed, except FTP folders on the path to the
					// initial directory.
					if (!keptNodes.ContainsKey(nodes[i]) && !IsParentOfInitialFolder(connectionInitialDirectory, nodes[i]))
					{
						nodes.RemoveAt(i);
					}
				}
			}

			suspendToken();
		}

		/// <summary>
		/// Binary search algorithm to retrieve nodes. To support the StorageItem as the key object, we need to keep track ourselves
		/// instead of relying on the IComparer, which can only compare to TItem, but not object.
		/// </summary>
		private static int BinarySearch<TItem, TKey>(IList<TItem> list, int index, int count, TKey searchKey,
			KeyComparison<TItem, TKey> comparison)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}
			if (comparison == null)
			{
				throw new ArgumentNullException("comparison");
			}
			if (index < 0 || index > list.Count)
			{
				throw new ArgumentException("index");
			}
			if (count < 0 || index + count > list.Count)
			{
				throw new ArgumentException("count");
			}

			// Searches the inclusive range from index to index+count-1. The middle is found
			// without adding low and high, which avoids int overflow.
			var lowIndex = index;
			var highIndex = index + count - 1;
			while (lowIndex <= highIndex)
			{
				var middleIndex = lowIndex + ((highIndex - lowIndex) >> 1);
				var num = comparison(list[middleIndex], searchKey);

				if (num == 0) return middleIndex;
				if (num < 0)
				{
					lowIndex = middleIndex + 1;
				}
				else
				{
					highIndex = middleIndex - 1;
				}
			}

			// The complement of the insertion point is always negative, which sets it apart from a
			// found index.
			return ~lowIndex;
		}

		private delegate int KeyComparison<TObject, TKey>(TObject obj, TKey key);
		
		/// <summary>
		/// True only for folder nodes on FTP connections whose path is a prefix of the initial
		/// directory. For example, with an initial directory of /pub/data/, a node at /pub/
		/// qualifies.
		/// </summary>
		private bool IsParentOfInitialFolder(string connectionInitialDirectory, XTreeNode node)
		{
			if (connectionInitialDirectory == null || node == null) return false;

			var item = node.DataItem as StorageItem;
			if (string.IsNullOrEmpty(connectionInitialDirectory)) return false;
			if (item.Connection.RootDirectoryItem == null || item.Connection.RootDirectoryItem.Media != "FTP") return false;
			if (item.Kind != StorageItemKind.Folder) return false;

			return connectionInitialDirectory.StartsWith(item.Path);
		}
		
		public bool ShowFiles
		{
			get { return _ShowFiles; }
			set
			{
				if (_ShowFiles != value)
				{
					_ShowFiles = value;
				}
			}
		}

		public bool FoldersAboveFiles
		{
			get { return _FoldersAboveFiles;  }
			set { _FoldersAboveFiles = value;  }
		}

		public static bool FoldersAboveFilesDefaultValue
		{
			get { return Platform.OS == PlatformOS.Mac; }
		}

		/// <summary>
		/// PrimaryNode is checked again after the await because the selection may have changed or
		/// been cleared in the meantime.
		/// </summary>
		protected override async void OnPrimaryNodeChanged(EventArgs e)
		{
			base.OnPrimaryNodeChanged(e);

			if (PrimaryNode != null)
			{
				if (PrimaryNode.GetProperty(RefreshOnClickProperty, false))
				{
					PrimaryNode.ResetProperty(RefreshOnClickProperty);
					await RefreshChildNodes(PrimaryNode, PrimaryNode.DataItem as StorageItem, false, false);
				}

				if (PrimaryNode != null)
				{
					PrimaryNode.EnsureChildNodesInitialized();
				}
			}
		}

		[EventHandler("PreviewKeyDown")]
		void OnPreviewKeyDown(object sender, XKeyEventArgs e)
		{
			if (e.KeyBinding == KeyBinding.Copy)
			{
				FocusNext(true);
				e.Handled = true;
			}
			else if (e.KeyBinding == KeyBinding.Paste)
			{
				FocusNext(false);
				e.Handled = true;
			}
		}
	
		[EventHandler("ReviewKeyDown")]
		async void OnReviewKeyDown(object sender, XKeyEventArgs e)
		{
			// F5 or Ctrl+R reloads the selected folder with caching bypassed. A file or an empty
			// selection is ignored.
			if ((e.KeyModifiers == KeyModifiers.None && e.Key == Key.F5) || 
				(e.KeyModifiers == KeyModifiers.Control && e.Key == Key.R))
			{
				var item = PrimaryNode.IfNotNull(node => node.DataItem as StorageItem);
				if (item != null && item.Kind == StorageItemKind.Folder)
				{
					await RefreshChildNodes(PrimaryNode, item, false, true);
				}
			}
		}

		private StorageConnection _Connection;
		/// <summary>
		/// Set by SetConnection; cancels pending loads and unsubscribes from the connection's
		/// disposed event.
		/// </summary>
		private Action ConnectionDisposeSubscription;

		private bool _ShowFiles;
		/// <summary>
		/// Identity key for a per-node flag that is set on ancestor nodes built without listings.
		/// </summary>
		private static readonly object RefreshOnClickProperty = new object();

		/// <summary>
		/// Folders are placed above files by default only on Mac.
		/// </summary>
		private bool _FoldersAboveFiles = FoldersAboveFilesDefaultValue;
	}
}
