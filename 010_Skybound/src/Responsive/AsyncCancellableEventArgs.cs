using System.Threading;

namespace Skybound.Responsive
{
	/// <summary>
	/// An event argument that exposes a cancellation token for asynchronous cancellation.
	/// </summary>
	public class AsyncCancellableEventArgs : System.EventArgs
	{
		/// <summary>
		/// Handlers should observe this token to stop their asynchronous work when it is cancelled.
		/// </summary>
		readonly CancellationToken _CancellationToken;

		public AsyncCancellableEventArgs(CancellationToken cancellationToken)
		{
			_CancellationToken = cancellationToken;
		}

		public CancellationToken CancellationToken
		{
			get { return _CancellationToken; }
		}
	}
}
