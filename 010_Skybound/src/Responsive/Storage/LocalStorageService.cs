using System;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.Responsive.Storage
{
	public class LocalStorageService : StorageService
	{
		protected override Task<StorageConnection> CreateConnectionOverride(Uri originUri, CancellationToken cancellationToken)
		{
			return Task.FromResult((StorageConnection) new LocalStorageConnection(this, originUri));
		}

		private LocalStorageConnection _DefaultConnection;
		public LocalStorageConnection DefaultConnection
		{
			get
			{
				if (_DefaultConnection == null)
				{
					// CompareExchange stores the new connection only while the field is still
					// null, so racing first reads all return one instance.
					Interlocked.CompareExchange(ref _DefaultConnection, new LocalStorageConnection(this, new Uri("file:///")), null);
				}
				return _DefaultConnection;
			}
		}

		public override bool Supports(string storageOperation)
		{
			switch (storageOperation)
			{
				case "CreateDirectory":
				case "DeleteDirectory":
				case "DeleteFile":
				case "DownloadFile":
				case "GetItems":
				case "ItemExists":
				case "MoveDirectory":
				case "MoveFile":
				case "UploadFile":		return true;
				// Any other name, null included, is unsupported.
				default: 				return false;
			}
		}
	}
}
