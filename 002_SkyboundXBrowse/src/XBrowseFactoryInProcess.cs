/*
 * Creates browse views in-process by instantiating a configured view type. The constructor sets
 * the state to Available or Unavailable from the platform's archive check. Start moves a Stopped
 * factory to Launched, has the platform extract the archive in the background, and then sets
 * Started on success or Available otherwise. The base CreateView calls Start and waits on these
 * state changes before calling CreateViewOverride.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

//
// XBrowse factory which is hosted in-process.
//
namespace Skybound.XBrowse
{
    public abstract partial class XBrowseFactory
    {
        /// <summary>
        /// XBrowse Factory hosted in-process, suitable for use with built-in browse engines.
        /// </summary>
        private class InProcessFactory : XBrowseFactory
        {
            /// <summary>
            /// Initializes an instance of the InProcessFactory class.
            /// </summary>
            public InProcessFactory(string identity, Type browseViewType)
            {
                Identity = identity;
                this.BrowseViewType = browseViewType;
                // The platform reports true when there is no archive path, or when the archive's
                // size and MD5 match the expected values.
                this.SetState(XBrowsePlatform.Current.CanLaunchFactoryProcess(identity) ? XBrowseFactoryState.Available : XBrowseFactoryState.Unavailable);
            }

            /// <summary>
            /// Browse view type.
            /// </summary>
            public Type BrowseViewType { get; private set; }

            /// <summary>
            /// Implements overridden CreateViewOverride method.
            /// </summary>
            protected override Task<IXBrowseView> CreateViewOverride(XBrowseViewCreateParams createParams)
            {
                // The create params are passed as the only constructor argument, so BrowseViewType
                // needs a public constructor that accepts an XBrowseViewCreateParams.
                return Task.FromResult((IXBrowseView) Activator.CreateInstance(BrowseViewType, createParams));
            }

            /// <summary>
            /// Starts the XBrowseFactory implcation.
            /// </summary>
            public override void Start()
            {
                bool launch = false;

                // The lock covers only the state checks, and the launch runs after it is released.
                lock (this)
                {
                    if (State == XBrowseFactoryState.Downloading || State == XBrowseFactoryState.Unavailable)
                        throw new InvalidOperationException("Cannot start a factory which is downloading or unavailable.");

                    if (State == XBrowseFactoryState.Started || State == XBrowseFactoryState.Launched)
                        return;

                    if (State == XBrowseFactoryState.Stopped)
                        launch = true;
                }

                // Launch the factory.
                if (launch)
                {
                    SetState(XBrowseFactoryState.Launched);
                    // The continuation runs on the synchronization context current when Start is
                    // called, so StateChanged is raised there; with no current context,
                    // FromCurrentSynchronizationContext throws.
                    XBrowsePlatform.Current.InitializeFactoryAsync(Identity)
                        .ContinueWith(task =>
                        {
                            // A faulted or cancelled task counts as not started, and Result is
                            // read only after completion, so no AggregateException is thrown here.
                            bool started = task.Status == TaskStatus.RanToCompletion && task.Result;
                            SetState(started ? XBrowseFactoryState.Started : XBrowseFactoryState.Available);
                            return started;
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }

            /// <summary>
            /// Terminates the XBrowseFactory implcation.
            /// </summary>
            public override void Stop()
            {
                throw new NotSupportedException();
            }
        }
    }

}
