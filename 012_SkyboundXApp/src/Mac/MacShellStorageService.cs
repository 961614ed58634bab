using System;
using Skybound.Responsive.Storage;
using System.Runtime;
using System.Threading.Tasks;
using System.Threading;

namespace Skybound.XApp.Mac
{
	public class MacShellStorageService : ShellStorageService
	{
		#region Static Members

		private static bool IsRegistered;

		#endregion

		#region Methods

		protected override Task<StorageConnection> CreateConnectionOverride(Uri originUri, CancellationToken cancellationToken)
		{
			StorageSpecialFolder specialFolder;
			// An unrecognized host throws directly rather than returning a faulted task.
			if (Enum.TryParse<StorageSpecialFolder>(originUri.Host, true, out specialFolder))
			{
				return Task.FromResult<StorageConnection>(new MacShellStorageConnection(specialFolder, this, originUri));
			}
			else
			{
				throw new Exception("Shell folder not recognized: " + originUri.Host);
			}
		}

		new public static void Register()
		{
			// Guards against registering the scheme twice.
			if (!IsRegistered)
			{
				IsRegistered = true;
				StorageService.RegisterScheme("shell", new MacShellStorageService());
			}
		}

		public override bool PathIsLocalNetworkUri(Uri uri)
		{
			return MacShellStorageConnection.IsWindowsShare(uri);
		}

		#endregion
	}
}
