/*
 * A System.Timers.Timer that captures the SynchronizationContext current at construction and,
 * while Synchronized, acts as its own SynchronizingObject, so Elapsed is marshalled through
 * ISynchronizeInvoke onto that context. BeginInvoke posts the delegate, Invoke sends it and waits,
 * and EndInvoke blocks on the AsyncResult wait handle until the posted delegate stores its return
 * value. When no context was captured, Synchronized reads false and Elapsed is raised on pool
 * threads as usual.
 */
using System;
using System.ComponentModel;
using Timer = System.Timers.Timer;
using System.Threading;

namespace Skybound.Responsive
{
    /// <summary>
    /// Represents a timer that uses a <see cref="SynchronizationContext"/> to dispatch its elapsed events.
    /// </summary>
    public class SynchronizedTimer : Timer, ISynchronizeInvoke
    {
        public SynchronizedTimer() : base()
        {
            // The context is fixed for the timer's lifetime, so the timer must be constructed on
            // the thread whose context should receive its events.
            SyncContext = SynchronizationContext.Current;
            Synchronized = true;

        }

        public SynchronizedTimer(IContainer container) : this()
        {
            if (container != null)
                container.Add(this);
        }

        public void Reset()
        {
            // Stop followed by Start restarts the interval countdown; a disabled timer stays
            // disabled.
            if (Enabled)
            {
                Stop();
                Start();
            }
        }

        public bool Synchronized
        {
            get
            {
                // Reads live state, so this is false after setting true when no context was
                // captured, and it reflects any outside change to SynchronizingObject.
                return SynchronizingObject == this && SyncContext != null;
            }
            set
            {
                if (_Synchronized != value)
                {
                    _Synchronized = value;
                    // SynchronizingObject is cleared only when it is this timer, so a synchronizer
                    // assigned from outside is kept.
                    if (!value && SynchronizingObject == this)
                    {
                        SynchronizingObject = null;
                    }
                    else if (value && SyncContext != null)
                    {
                        SynchronizingObject = this;
                    }
                }
            }
        }

        #region ISynchronizeInvoke

        private class AsyncResult : IAsyncResult
        {
            public object AsyncState { get; set; }

            public bool CompletedSynchronously { get; set; }

            public bool IsCompleted { get; private set; }

            private readonly object _Lock = new object();
            private ManualResetEvent _AsyncWaitHandle;
            public System.Threading.WaitHandle AsyncWaitHandle
            {
                get
                {
                    // Created lazily under the lock and already signalled if the call has
                    // completed, so a waiter arriving late does not block.
                    lock (_Lock)
                        return _AsyncWaitHandle ?? (_AsyncWaitHandle = new ManualResetEvent(IsCompleted));
                }
            }

            private object _ReturnValue;
            public object ReturnValue
            {
                get
                {
                    return _ReturnValue;
                }
                set
                {
                    // The value is stored before completion is flagged and the handle is set, so
                    // EndInvoke has it when it wakes.
                    _ReturnValue = value;
                    lock (_Lock)
                    {
                        IsCompleted = true;
                        if (_AsyncWaitHandle != null)
                            _AsyncWaitHandle.Set();
                    }
                }
            }
        }

        IAsyncResult ISynchronizeInvoke.BeginInvoke(Delegate method, object[] args)
        {
            var result = new AsyncResult();
            // During shutdown nothing is posted, and the returned result stays incomplete.
            if (!Environment.HasShutdownStarted)
                SyncContext.Post(a =>
                {
                    // On an exception, assigning null still marks completion and releases waiters,
                    // then the exception is rethrown on the context's thread.
                    try { result.ReturnValue = method.DynamicInvoke((object[])a); }
                    catch { result.ReturnValue = null; throw; }
                }, args);
            return result;
        }

        object ISynchronizeInvoke.EndInvoke(IAsyncResult result)
        {
            if (!result.IsCompleted)
                result.AsyncWaitHandle.WaitOne();
            return (result as AsyncResult).ReturnValue;
        }

        object ISynchronizeInvoke.Invoke(Delegate method, object[] args)
        {
            object result = null;
            // Send runs the delegate on the context and returns only after it finishes, so result
            // is filled in by the next line.
            SyncContext.Send(a => result = method.DynamicInvoke((object[])a), args);
            return result;
        }

        bool ISynchronizeInvoke.InvokeRequired
        {
            get
            {
                // Compares the caller's current context by reference with the captured one.
                return SynchronizationContext.Current != SyncContext;
            }
        }

        #endregion

        private object _Tag;
        public object Tag
        {
            get
            {
                return _Tag;
            }
            set
            {
                _Tag = value;
            }
        }

        private SynchronizationContext SyncContext;
        private bool _Synchronized;
    }
}
