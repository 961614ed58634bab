/*
 * Base for a platform event loop, with one static Current instance. StartEventLoop records the
 * calling thread as UIThread and hands control to the subclass's EnterEventLoop. On entry it
 * captures the synchronization context and raises EventLoopStarted; when EnterEventLoop ends,
 * UIThread and UISyncContext are cleared. Exceptions pass through RaiseUnhandledException, which
 * reports them to ErrorAgent unless a handler marks them handled. ScheduleSynchronizeInvoke adapts
 * callback scheduling on Current to ISynchronizeInvoke.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.ComponentModel;
using Skybound.ApplicationServices;

namespace Skybound.XApp
{
	public abstract class XEventLoop
	{
		static XEventLoop _Current;

		/// <summary>
		/// Enters the message loop and sets the current callback message window.
		/// </summary>
		/// <param name="onEntered">A callback delegate which is invoked after the message loop has been entered and the
		/// callback message window is initialized.</param>
		protected abstract void EnterEventLoop(Action onEntered);

		/// <summary>
		/// Executes callbacks contained in the current message queue.
		/// </summary>
		public abstract void DoEventLoop();
		public abstract void QuitEventLoop();
		public abstract IXEventLoopCallback ScheduleCallback(Action callback, int intervalInMilliseconds, bool autoRepeat);

		public static XEventLoop Current
		{
			get {return _Current;}
			
			set
			{
				// While the current loop runs, Current can't be replaced; running is judged by
				// UIThread.
				if (_Current != null && _Current.IsEventLoopRunning) throw new InvalidOperationException();
				_Current = value;
			}
		}

		public void StartEventLoop(Action onStarted)
		{
			// UIThread doubles as the running flag, so a second start throws until the finally
			// block clears it.
			if (UIThread != null) throw new InvalidOperationException("Cannot start event loop; it is already running.");
			UIThread = Thread.CurrentThread;
			ErrorAgent.FillErrorReport += ErrorAgent_FillErrorReport;
			
			try
			{
				// Wraps the domain's unhandled exception object and its terminating flag; this is
				// hooked only when no debugger is attached.
				if (!Debugger.IsAttached) AppDomain.CurrentDomain.UnhandledException += (s, e) => RaiseUnhandledException(new XExceptionEventArgs(e.ExceptionObject, e.IsTerminating));
				this.EnterEventLoop(delegate
				{
					// Read inside the callback, once EnterEventLoop has set up the loop on this
					// thread.
					UISyncContext = SynchronizationContext.Current;
					OnEventLoopStarted(EventArgs.Empty);
					if (onStarted != null) onStarted();
				});
			}
			catch (Exception e)
			{
				XExceptionEventArgs args = new XExceptionEventArgs(e, true);
				RaiseUnhandledException(args);
				// Loop exceptions are treated as fatal and rethrown unless a handler set Handled.
				if (!args.Handled) throw;
			}
			finally
			{
				ErrorAgent.FillErrorReport -= ErrorAgent_FillErrorReport;
				
				UIThread = null;
				UISyncContext = null;
			}

			// Reached only when no exception escaped.
			OnEventLoopQuit(EventArgs.Empty);
		}

		private void ErrorAgent_FillErrorReport(object sender, ErrorAgentEventArgs e)
		{
			try
			{
				// Adds the UI thread's stack to error reports raised on other threads; any failure
				// here is swallowed, so reporting can't throw.
				if (UIThread != null && Thread.CurrentThread.ManagedThreadId != UIThread.ManagedThreadId && UIThread.IsAlive)
				{
					e.Report.AddStackTrace("UI Thread", ErrorAgent.GetStackTrace(UIThread));
				}
			}
			catch{}
		}

		public bool IsEventLoopRunning
		{
			get {return UIThread != null;}
		}

		public event EventHandler EventLoopStarted;

		protected virtual void OnEventLoopStarted(EventArgs e)
		{
			if (EventLoopStarted != null) EventLoopStarted(this, e);
		}

		public event EventHandler EventLoopQuit;
		protected virtual void OnEventLoopQuit(EventArgs e)
		{
			if (EventLoopQuit != null) EventLoopQuit(this, e);
		}

		public Thread UIThread { get; private set; }
		public SynchronizationContext UISyncContext { get; private set; }

		public void ScheduleCallback(Action callback)
		{
			this.ScheduleCallback(callback, 1, false);
		}

		ISynchronizeInvoke _ScheduleSynchronizeInvoke;

		public ISynchronizeInvoke ScheduleSynchronizeInvoke
		{
			get
			{
				// Created on first use; it schedules through XEventLoop.Current rather than
				// through this instance.
				return _ScheduleSynchronizeInvoke ?? (_ScheduleSynchronizeInvoke = new ScheduleSynchronizeInvokeObject());
			}
		}

		class ScheduleSynchronizeInvokeObject : ISynchronizeInvoke
		{
			class AsyncResult : IAsyncResult
			{
				ManualResetEvent _AsyncWaitHandle;
				
				object _ReturnValue;
				
				public object AsyncState { get; set; }
				public bool CompletedSynchronously { get; set; }
				public bool IsCompleted { get; private set; }
				public Exception Error { get; set; }

				public System.Threading.WaitHandle AsyncWaitHandle
				{
					get
					{
						// Created under the lock, already signalled if completion came first, so a
						// waiter can't miss the Set in ReturnValue.
						lock (this) return _AsyncWaitHandle ?? (_AsyncWaitHandle = new ManualResetEvent(this.IsCompleted));
					}
				}

				public object ReturnValue
				{
					get
					{
						return _ReturnValue;
					}

					set
					{
						_ReturnValue = value;
						// Setting ReturnValue marks completion; on failure Error is set before it,
						// so EndInvoke sees the error.
						lock (this)
						{
							IsCompleted = true;
							if (_AsyncWaitHandle != null) _AsyncWaitHandle.Set();
						}
					}
				}
			}

			public IAsyncResult BeginInvoke(Delegate method, object[] args)
			{
				AsyncResult result = new AsyncResult();

				// Runs the delegate on the loop as a one-shot 1 ms callback; any exception is
				// stored and also rethrown inside the loop.
				XEventLoop.Current.ScheduleCallback(delegate
				{
					try { result.ReturnValue = method.DynamicInvoke(args); }
					catch (Exception e) { result.Error = e; result.ReturnValue = null; throw; }
				});

				return result;
			}

			public object EndInvoke(IAsyncResult result)
			{
				// Blocks the caller until the callback has run, then rethrows any stored exception
				// on the caller's thread.
				if (!result.IsCompleted) result.AsyncWaitHandle.WaitOne();
                
				if ((result as AsyncResult).Error != null) throw (result as AsyncResult).Error;
				return (result as AsyncResult).ReturnValue;
			}

			public object Invoke(Delegate method, object[] args)
			{
				return this.EndInvoke(this.BeginInvoke(method, args));
			}
			
			public bool InvokeRequired
			{
				get
				{
					return Thread.CurrentThread != XEventLoop.Current.UIThread;
				}
			}
		}

		public event XExceptionEventHandler UnhandledException;

		public virtual void RaiseUnhandledException(XExceptionEventArgs e)
		{
			if (UnhandledException != null) UnhandledException(this, e);
			// An unhandled fatal exception goes to ReportCriticalException and stays unhandled, so
			// StartEventLoop rethrows it. A recoverable one is reported and then marked handled.
			if (!e.Handled)
			{
				if (e.IsFatal)
				{
					ErrorAgent.ReportCriticalException(e.Exception);
					return;
				}
				
				ErrorAgent.ReportRecoverableException(e.Exception);
				e.Handled = true;
			}
		}
	}
}
