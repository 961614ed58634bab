/*
 * Storage service for http and https origins. It hands out HttpStorageConnection objects, maps
 * those schemes to ports 80 and 443, uses absolute escaped URIs as paths and declares support for
 * just two operations.
 */
namespace Skybound.Responsive.Storage
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public class HttpStorageService : WebStorageService
    {
        protected override Task<StorageConnection> CreateConnectionOverride(Uri originUri, CancellationToken cancellationToken)
        {
            // The connection is built synchronously, so it is returned as an already completed
            // task and the cancellation token goes unused.
            return Task.FromResult<StorageConnection>(new HttpStorageConnection(this, originUri));
        }

        public override int DefaultPortForScheme(string scheme)
        {
            if (string.Equals(scheme, "http", StringComparison.OrdinalIgnoreCase))
                return 80;

            if (string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase))
                return 443;

            return base.DefaultPortForScheme(scheme);
        }

        public override StoragePathFormat PathFormat
        {
            get { return StoragePathFormat.AbsoluteEscapedUri; }
        }

        public override bool Supports(string storageOperation)
        {
            // Uses ordinal, case-sensitive comparison, so any other name, including a differently
            // cased one, is reported unsupported.
            return storageOperation == "DownloadFile" || storageOperation == "ItemExists";
        }
    }
}
