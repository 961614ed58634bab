using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

//
// Base class for XBrowse factories, which create browse views.
//
namespace Skybound.XBrowse
{
    /// <summary>
    /// Abstract base class for an XBrowse Factory implementation.
    /// </summary>
    /// <remarks>
    /// Synchronization:
    /// 
    /// This class is thread-safe.  Event handling is performed on the 
    /// calling thread.  Events will usually be raised in the same order that 
    /// they occur.
    /// </remarks>
    public abstract partial class XBrowseFactory
    {
        #region Static

        // True if Initialize() has been called by the application.
        private static bool _IsInitialized;
        // Action to invoke when XBrowse factories are registered.
        private static Action<XBrowseFactory> RegisteredFactoryObservers;

        /// <summary>
        /// Notifies XBrowseFactory that the application has been initialized.
        /// </summary>
        /// <param name="identities">An array of factory identities for in-process Browse Views.</param>
        /// <param name="browseViewTypes">An array of browse view types (must be subclasses of XBrowseView) 
        /// corresponding to each of the identities.</param>
        /// <remarks>
        /// This method must be called before using XBrowse.
        /// 
        /// Failure will result in complete failure of XBrowse and it will be unable to create 
        /// any browse views.
        /// </remarks>
        public static void Initialize(string[] identities, Type[] browseViewTypes)
        {
            if (identities == null && browseViewTypes != null && browseViewTypes.Length > 0)
                throw new ArgumentException("'identities' must not be null and have the same number of elements as 'browseViewTypes'.");
            if (browseViewTypes == null && identities != null && identities.Length > 0)
                throw new ArgumentException("'browseViewTypes' must not be null and have the same number of elements as 'identities'.");
            if (browseViewTypes != null && identities != null && browseViewTypes.Length != identities.Length)
                throw new ArgumentException("'identities' and 'browseViewTypes' must have the same number of elements.");

            lock (typeof(XBrowseFactory))
            {
                if (_IsInitialized)
                    throw new InvalidOperationException("Initialize() may only be called once and has already been called.");
                _IsInitialized = true;
            }

            if (identities != null && identities.Length > 0)
            {
                lock (RegisteredFactories)
                {
                    for (int i = 0; i < identities.Length; i++)
                    {
                        var factory = new InProcessFactory(identities[i], browseViewTypes[i]);
                        RegisteredFactories.Add(factory);
                        if (RegisteredFactoryObservers != null)
                        {
                            RegisteredFactoryObservers(factory);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A List&lt;T&gt; containing all registered factories.
        /// </summary>
        private static List<XBrowseFactory> RegisteredFactories = new List<XBrowseFactory>();

        /// <summary>
        /// True if Initialize() has been called.
        /// </summary>
        public static bool IsInitialized
        {
            get { return _IsInitialized; }
        }

        /// <summary>
        /// Disposes an action when disposed.
        /// </summary>
        private class ActionDisposable : IDisposable
        {
            // The action to invoke when disposed.
            private Action DisposeAction;

            /// <summary>
            /// Creates an instance of the ActionDisposable class having a 
            /// specified Action to invoke once when disposed.
            /// </summary>
            public ActionDisposable(Action action)
            {
                DisposeAction = action;
            }

            /// <summary>
            /// Performs the disposal action.
            /// </summary>
            /// <remarks>
            /// This method is thread-safe and reentrant.
            /// </remarks>
            public void Dispose()
            {
                var action = Interlocked.Exchange(ref DisposeAction, null);
                if (action != null)
                    action();
            }
        }

        /// <summary>
        /// Observes all registered XBrowseFactories.
        /// </summary>
        /// <param name="nextFactory">Action to invoke when factories are registered.</param>
        /// <returns>Returns a disposable object whose Dispose() method stops observing 
        /// when disposed.</returns>
        public static IDisposable ObserveRegisteredFactories(Action<XBrowseFactory> nextFactory)
        {
            if (nextFactory == null)
                throw new ArgumentNullException("nextFactory");

            XBrowseFactory[] factories;

            lock (RegisteredFactories)
            {
                factories = RegisteredFactories.ToArray();
                RegisteredFactoryObservers += nextFactory;
            }

            foreach (var factory in factories)
                nextFactory(factory);

            return new ActionDisposable(() =>
            {
                lock (RegisteredFactories)
                {
                    RegisteredFactoryObservers -= nextFactory;
                }
            });
        }

        /// <summary>
        /// Returns the engine part of an XBrowse factory identity string.
        /// </summary>
        /// <param name="identity">Factory identity string.</param>
        /// <returns>
        /// Returns just the engine part of the identity string, or an empty 
        /// string if the identity is invalid or cannot be parsed.
        /// </returns>
        public static string GetIdentityEngine(string identity)
        {
            if (string.IsNullOrEmpty(identity))
                return "";

            var underscoreIndex = identity.IndexOf('_');
            if (underscoreIndex != -1)
            {
                return identity.Substring(0, underscoreIndex);
            }
            else
            {
                return identity;
            }
        }

        /// <summary>
        /// Returns the version part of an XBrowse factory identity string.
        /// </summary>
        /// <param name="identity">Factory identity string.</param>
        /// <returns>
        /// Returns just the version part of the identity string, or an 
        /// empty string if the identity is invalid or cannot be parsed.
        /// </returns>
        public static string GetIdentityVersion(string identity)
        {
            if (string.IsNullOrEmpty(identity))
                return "";

            var underscoreIndex = identity.IndexOf('_');
            if (underscoreIndex != -1)
            {
                return identity.Substring(underscoreIndex + 1);
            }
            else
            {
                return identity;
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Identity of the factory.
        /// </summary>
        public string Identity { get; private set; }

        /// <summary>
        /// Current state of the factory.
        /// </summary>
        public XBrowseFactoryState State
        {
            get { return _State; }
        }

        // Error that occurred during factory download, or null if no error.
        public Exception DownloadError { get; set; }

        /// <summary>
        /// Total expected length of the current download in bytes, or zero if no download is pending.
        /// </summary>
        public long DownloadLength { get; private set; }

        /// <summary>
        /// Current progress of the download thus far, in bytes.
        /// </summary>
        public long DownloadProgress { get; private set; }

        // Current state of the factory.
        private XBrowseFactoryState _State;

        // WebClient used to download the factory.
        private System.Net.WebClient DownloadClient;

        /// <summary>
        /// Sets the State property.
        /// </summary>
        internal void SetState(XBrowseFactoryState state)
        {
            if (_State != state)
            {
                _State = state;
                OnStateChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Starts the process of downloading this factory and dispatches it at a local path.
        /// </summary>
        public void DownloadFactory(Uri sourceUrl)
        {
            if (State == XBrowseFactoryState.Unavailable)
            {
                try
                {
                    // Obtain save path.  Return immediately if null.
                    var savePath = XBrowsePlatform.Current.GetFactoryArchivePath(Identity);
                    if (savePath == null)
                        return;
                    savePath = System.IO.Path.Combine(savePath);

                    // If file already exists, remove it.
                    if (System.IO.File.Exists(savePath))
                    {
                        System.IO.File.Delete(savePath);
                    }
                    else
                    {
                        // Ensure that container folder exists.
                        if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(savePath)))
                        {
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(savePath));
                        }
                    }

                    // Download the factory.
                    this.SetState(XBrowseFactoryState.Downloading);
                    this.DownloadError = null;
                    this.DownloadClient = new System.Net.WebClient();
                    this.DownloadClient.DownloadFileCompleted += DownloadClient_DownloadFileCompleted;
                    this.DownloadClient.DownloadProgressChanged += DownloadClient_DownloadProgressChanged;
                    this.DownloadClient.DownloadFileAsync(sourceUrl, savePath, savePath);
                }
                catch (Exception ex)
                {
                    this.DownloadError = ex;
                }
            }
        }

        /// <summary>
        /// Occurs when the download progress has changed.
        /// </summary>
        void DownloadClient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            this.DownloadLength = e.TotalBytesToReceive;
            this.DownloadProgress = e.BytesReceived;
            this.OnDownloadProgressChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when the download is completed.
        /// </summary>
        void DownloadClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            this.DownloadClient = null;
            if (e.Cancelled || e.Error != null)
            {
                DownloadError = (e.Error as System.Net.WebException != null && (e.Error as System.Net.WebException).Status == System.Net.WebExceptionStatus.RequestCanceled) ? null : e.Error;
                this.SetState(XBrowseFactoryState.Unavailable);
            }
            else
            {
                this.SetState(XBrowsePlatform.Current.CanLaunchFactoryProcess(this.Identity) ? XBrowseFactoryState.Available : XBrowseFactoryState.Unavailable);
            }
        }

        /// <summary>
        /// Aborts the current download.
        /// </summary>
        public void AbortDownload()
        {
            if (State == XBrowseFactoryState.Downloading && DownloadClient != null)
            {
                DownloadClient.CancelAsync();
            }
        }

        /// <summary>
        /// Occurs when the State property has changed.
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// Occurs when the download progress has changed.
        /// </summary>
        public event EventHandler DownloadProgressChanged;

        /// <summary>
        /// Raises the StateChanged event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnStateChanged(EventArgs e)
        {
            if (StateChanged != null)
                StateChanged(this, e);
        }

        /// <summary>
        /// Raises the DownloadProgressChanged event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnDownloadProgressChanged(EventArgs e)
        {
            if (DownloadProgressChanged != null)
                DownloadProgressChanged(this, e);
        }

        /// <summary>
        /// Asynchronously creates a view.
        /// </summary>
        /// <param name="createParams">Creation parameters.</param>
        /// <returns>Returns a task which return the browse view.</returns>
        public async Task<IXBrowseView> CreateView(XBrowseViewCreateParams createParams)
        {
            if (createParams == null)
                throw new ArgumentNullException("createParams");

            if (!createParams.Identity.StartsWith(Identity.Substring(0, Identity.IndexOf('_') + 1)))
                throw new ArgumentException("createParams must have the same Identity as the current XBrowseFactory instance.");

            // Try to start the factory if possible.
            Start();

            // Wait for the factory to start if possible.
            if (this.State != XBrowseFactoryState.Started)
            {
                if (this.State == XBrowseFactoryState.Unavailable || this.State == XBrowseFactoryState.Stopped)
                    throw new Exception("Failed to start factory: " + this.State);

                var source = new TaskCompletionSource<XBrowseFactoryState>();
                EventHandler handler = null;
                handler = (s, e) =>
                {
                    this.StateChanged -= handler;
                    source.TrySetResult(this.State);
                };
                this.StateChanged += handler;
                var currentState = this.State;
                if (currentState == XBrowseFactoryState.Started || currentState == XBrowseFactoryState.Unavailable || currentState == XBrowseFactoryState.Stopped)
                    source.TrySetResult(currentState);
                try
                {
                    var state = await source.Task;

                    if (state != XBrowseFactoryState.Started)
                        throw new Exception("Failed to start factory.");
                }
                finally
                {
                    this.StateChanged -= handler;
                }
            }

            // Create the view.
            return await CreateViewOverride(createParams);
        }

        #endregion

        #region Platform-specific Abstract

        /// <summary>
        /// Starts the XBrowseFactory instance if it has not already been started.
        /// </summary>
        /// <remarks>
        /// This method must be overridden by a platform-specific subclass.  It returns 
        /// immediately and does not wait for the factory to become fully started.
        /// </remarks>
        public abstract void Start();

        /// <summary>
        /// Stops the XBrowseFactory instance if it has already been started.
        /// </summary>
        /// <remarks>
        /// This method must be overridden by a platform-specific subclass.  It returns 
        /// immediately and does not terminate the factory process.
        /// </remarks>
        public abstract void Stop();

        /// <summary>
        /// Overridden in a derived class to return the browse view control.
        /// </summary>
        /// <remarks>
        /// This method must be overridden by a platform-specific subclass. 
        /// </remarks>
        protected abstract Task<IXBrowseView> CreateViewOverride(XBrowseViewCreateParams createParams);

        #endregion
    }

}
