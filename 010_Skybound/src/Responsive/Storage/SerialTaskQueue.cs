using System;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Runs queued async jobs strictly one after another, in the order they were enqueued. This
	/// holds even when a job fails or is cancelled.
	/// </summary>
	public sealed class SerialTaskQueue
	{
		private Task CurrentTask;

		public Task<T> EnqueueTask<T>(Func<Task<T>> getTask)
		{
			// make sure we're okay to go
			Require.NotNull(getTask, "getTask");

			// set an initial value in case this is our first run
			if (CurrentTask == null)
			{
				// An already-finished seed task, so the first job can chain on to something.
				Interlocked.CompareExchange(ref CurrentTask, Task.Run(() => { }), null);
			}

			// we'll create our completion source that will be returned to the
			// caller so they can use the results;  the idea here is that we
			// need the queue's task to represent the completion whether the
			// task returned by getTask was even started or not
			TaskCompletionSource<T> completionSource = new TaskCompletionSource<T>();

			// The new task is swapped in atomically, so each job chains on to exactly one
			// predecessor even when enqueued from several threads at once.
			Task oldTask = CurrentTask;
			Task newTask = completionSource.Task;
			while (Interlocked.CompareExchange(ref CurrentTask, newTask, oldTask) != oldTask) oldTask = CurrentTask;

			// we use ContinueWith here instead of await because this design alleviates
			// us from having to care about what threads (or thread) any tasks are executed on;  consider
			// the case where the task is never started!
			oldTask.ContinueWith(a =>
			{
				try
				{
					// start the task now
					var task = getTask();
					// A factory that returns null cancels this job; the queue moves on to the
					// next.
					if (task == null) { completionSource.TrySetCanceled(); return; }

					// now call the completion source directly so nothing waits for any more continuation
					task.ContinueWith(b => {
						// transfer the outcome of the completed Task<T> to the TaskCompletionSource<T>
						if (task.IsFaulted)
						{
							// Passes on the inner exceptions so callers don't get an extra
							// AggregateException wrapper.
							completionSource.TrySetException(task.Exception.InnerExceptions);
						}
						else if (task.IsCanceled) 
						{
							completionSource.TrySetCanceled();
						}
						else
						{
							completionSource.TrySetResult(task.Result);
						}
					}, TaskContinuationOptions.ExecuteSynchronously);
				}
				catch (Exception e) { completionSource.TrySetException(e); }
			}, TaskContinuationOptions.ExecuteSynchronously);
			
			// return the task to them that will be triggered in-order when ready
			return completionSource.Task;
		}
	}
}
