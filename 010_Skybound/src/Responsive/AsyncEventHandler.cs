using System;
using System.Linq;
using System.Threading.Tasks;

namespace Skybound.Responsive
{
	/// <summary>
	/// Invokes asynchronous event handlers.
	/// </summary>
	public static class AsyncEventHandler
	{
		/// <summary>
		/// Runs all event handlers in parallel and returns a task.
		/// </summary>
		public static Task Run<TEventArgs>(this AsyncEventHandler<TEventArgs> handler, object sender, TEventArgs e) where TEventArgs : EventArgs
		{
			// With no subscribers, an already completed task is returned instead.
			if (handler != null)
			{
				// Handlers that return null are skipped, so they do not count toward the combined
				// task.
				return Task.WhenAll(handler.GetInvocationList().OfType<AsyncEventHandler<TEventArgs>>().Select(h => h(sender, e)).Where(t => t != null));
			}

			return Task.FromResult(0);
		}
	}
}
