/*
 * Clipboard storage service. A lazily created shared instance hands out
 * XClipboardStorageConnection objects, reports no path format, and supports only the "UploadFile"
 * operation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Skybound.Responsive.Storage;

namespace Skybound.XApp.Storage
{
    public class XClipboardStorageService : StorageService
    {
        private static XClipboardStorageService _Clipboard;

        protected override Task<StorageConnection> CreateConnectionOverride(Uri originUri, System.Threading.CancellationToken cancellationToken)
        {
            return Task.FromResult<StorageConnection>(new XClipboardStorageConnection(this, originUri));
        }

        public static XClipboardStorageService Clipboard
        {
            get
            {
                // Concurrent first calls may each construct a service, but CompareExchange
                // publishes only the first, so all callers read the same instance.
                if(_Clipboard == null)
                    Interlocked.CompareExchange(ref _Clipboard, new XClipboardStorageService(), null);
                return _Clipboard;
            }
        }

        public override StoragePathFormat PathFormat
        {
            get { return StoragePathFormat.NotSupported; }
        }

        public override bool Supports(string storageOperation)
        {
            return storageOperation == "UploadFile";
        }
    }
}
