/*
 * Component that captures the SynchronizationContext current at construction and implements
 * ISynchronizeInvoke on top of it, so code on other threads can run delegates there. Derived
 * classes use RaiseEventOnSyncThread to raise events on that context.
 */
namespace Skybound.Responsive
{
    using System;
    using System.ComponentModel;
    using System.Threading;

    public abstract class SynchronizedComponent : Component, ISynchronizeInvoke
    {
        private readonly SynchronizationContext _SyncContext;

        protected SynchronizedComponent()
        {
            _SyncContext = SynchronizationContext.Current;
        }

        [Browsable(false)]
        public SynchronizationContext SyncContext
        {
            get { return _SyncContext; }
        }

        /// <summary>
        /// Posts the call and returns at once, with the arguments carried as AsyncState. The wait
        /// handle is set in finally, so EndInvoke wakes even if the delegate throws, but the
        /// exception surfaces on the context's thread and ReturnValue stays null.
        /// </summary>
        IAsyncResult ISynchronizeInvoke.BeginInvoke(Delegate method, object[] args)
        {
            var asyncResult = new AsyncResult();

            asyncResult.AsyncState     = args;
            asyncResult.AsyncWaitHandle = new ManualResetEvent(false);

            SyncContext.Post(x =>
            {
                var r = (AsyncResult)x;
                try
                {
                    r.ReturnValue = method.DynamicInvoke((object[])r.AsyncState);
                }
                finally
                {
                    r.IsCompleted = true;
                    ((ManualResetEvent)r.AsyncWaitHandle).Set();
                }
            }, asyncResult);

            return asyncResult;
        }

        /// <summary>
        /// Blocks until the posted call has run, then returns its result.
        /// </summary>
        object ISynchronizeInvoke.EndInvoke(IAsyncResult result)
        {
            Require.True(result is AsyncResult, "result");

            var asyncResult = result as AsyncResult;

            lock (asyncResult)
            {
                if (!asyncResult.IsCompleted)
                    asyncResult.AsyncWaitHandle.WaitOne();
            }

            return asyncResult.ReturnValue;
        }

        object ISynchronizeInvoke.Invoke(Delegate method, object[] args)
        {
            object returnValue = null;

            // Send runs the delegate on the captured context and blocks until it finishes, so
            // returnValue is already set when it is read.
            SyncContext.Send(x => returnValue = method.DynamicInvoke((object[])x), args);

            return returnValue;
        }

        bool ISynchronizeInvoke.InvokeRequired
        {
            // True whenever the caller's context differs from the captured one, including when the
            // captured context is null and the current one is not.
            get { return SyncContext != SynchronizationContext.Current; }
        }

        protected void RaiseEventOnSyncThread<TEventArgs>(Action<TEventArgs> onEventMethod, TEventArgs e)
            where TEventArgs : EventArgs
        {
            // Runs inline when no context was captured or the caller is already on it; otherwise
            // Send blocks until the handler returns.
            if (SyncContext != null && SynchronizationContext.Current != SyncContext)
            {
                SyncContext.Send(arg => onEventMethod((TEventArgs)arg), e);
            }
            else
            {
                onEventMethod(e);
            }
        }

        private class AsyncResult : IAsyncResult
        {
            public object         AsyncState         { get; set; }
            public WaitHandle     AsyncWaitHandle    { get; set; }
            public bool           CompletedSynchronously  { get; set; }
            public bool           IsCompleted        { get; set; }
            public object         ReturnValue        { get; set; }
        }
    }
}
