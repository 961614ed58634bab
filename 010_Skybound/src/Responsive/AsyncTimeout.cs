using System.ComponentModel;
using System.Threading;

namespace Skybound.Responsive
{
	/// <summary>
	/// Executes a callback after a specified interval, marshalled on a thread-safe manner.
	/// </summary>
	public class AsyncTimeout
	{
		Timer _Timer;

		public AsyncTimeout(int milliseconds, TimerCallback onTimeout, object state)
		{
			// Captures the creating thread's synchronization context so the callback is posted
			// back to it, such as the UI thread.
			var asyncOp = AsyncOperationManager.CreateOperation(null);
			_Timer = new Timer(a =>
			{
				// Skips posting once Cancel has run, but a tick already posted before cancellation
				// will still invoke the callback.
				if (_Timer != null)
				{
					asyncOp.PostOperationCompleted(x =>
					{
						onTimeout(x);
					}, state);
				}
			}, null, Timeout.Infinite, Timeout.Infinite);
			_Timer.Change(milliseconds, Timeout.Infinite);
		}

		public void Cancel()
		{
			if (_Timer != null)
			{
				_Timer.Dispose();
				_Timer = null;
			}
		}
	}
}
