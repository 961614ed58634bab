/*
 * Adapts list display and selection to storage entries. Entries show their file name. Selection is
 * narrowed either to one exact file name or to files whose names match an extension of a document
 * type, and the exact name takes precedence when both are set.
 */
using System.Linq;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive.Storage;
using Skybound.XApp.Storage;

namespace Skybound.XApp.Storage {
    public class XStorageListItemHandler : XListItemHandler {
        private DocFileType _FileType;
        private string _LockedFileName;

        public XStorageListItemHandler() {
        }

        public DocFileType FileType {
            get { return _FileType; }
            set { _FileType = value; }
        }

        public string LockedFileName {
            get { return _LockedFileName; }
            set { _LockedFileName = value; }
        }

        public override string GetText(object item) {
            if (!(item is StorageItem)) {
                return base.GetText(item);
            }

            return (item as StorageItem).FileName;
        }

        public override bool IsSelectable(object item) {
            // Items that are not storage entries are never selectable, while GetText still defers
            // to the base handler for them.
            if (!(item is StorageItem)) {
                return false;
            }

            StorageItem storageItem = item as StorageItem;

            if (LockedFileName != null) {
                return storageItem.FileName == LockedFileName;
            } else if (FileType != null) {
                // Each extension gets a leading '*' to form a wildcard, so ".txt" becomes "*.txt".
                // The item's own service tests only that single item, and one matching extension
                // is enough.
                return FileType.Extensions.Any(pattern => {
                    return storageItem.Connection.Service.PathMatchItems(new StorageItem[] { storageItem }, "*" + pattern).Any();
                });
            }

            return base.IsSelectable(item);
        }
    }
}
