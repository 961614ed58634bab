/*
 * A one-shot completion event. Handlers collect lock-free in a delegate field until SetComplete
 * swaps in a shared empty-delegate marker and invokes whatever had been collected. From then on,
 * AddHandler runs a new handler at once with its own sender and args, and RemoveHandler does
 * nothing. Because this is a struct, every call must target the same stored instance, since a copy
 * carries its own handler field.
 */
using System;

namespace Skybound.Responsive
{
    /// <summary>
    /// Represents a delegate that can only be fired one time, even if event handlers are added and removed after the event fires.
    /// </summary>
    public struct OperationCompleteEventHandler
    {
        /// <summary>
        /// Marker written into PendingHandlers on completion; it is compared by reference, so no
        /// combined handler list can match it.
        /// </summary>
        private static readonly EventHandler Sentinel = delegate { };

        private EventHandler PendingHandlers;

        public void AddHandler(EventHandler handler, object sender, EventArgs e)
        {
            if (handler == null) return;

            EventHandler nativeHandlers;
            do
            {
                nativeHandlers = PendingHandlers;
                if (nativeHandlers == Sentinel)
                {
                    // Completion has already happened, so the handler runs now on the calling
                    // thread with the arguments passed here, not those given to SetComplete.
                    handler(sender, e);
                    return;
                }
                else
                {
                    var newHandlers = (EventHandler) Delegate.Combine(nativeHandlers, handler);
                    // If another thread changed the list between the read and this swap, the
                    // exchange fails and the loop recombines with the fresh value.
                    if (System.Threading.Interlocked.CompareExchange(ref PendingHandlers, newHandlers, nativeHandlers) == nativeHandlers)
                        return;
                }
            } while (true);
        }

        public void RemoveHandler(EventHandler handler)
        {
            if (handler == null) return;

            EventHandler nativeHandlers;
            do
            {
                nativeHandlers = PendingHandlers;
                if (nativeHandlers == Sentinel)
                    break;
                else
                {
                    var newHandlers = (EventHandler) Delegate.Remove(nativeHandlers, handler);
                    if (System.Threading.Interlocked.CompareExchange(ref PendingHandlers, newHandlers, nativeHandlers) == nativeHandlers)
                        break;
                }
            } while (true);
        }

        public void SetComplete(object sender, EventArgs e)
        {
            // The atomic exchange lets one caller take the collected handlers; a later SetComplete
            // finds the marker and invokes nothing.
            var pendingHandlers = System.Threading.Interlocked.Exchange(ref PendingHandlers, Sentinel);
            if (pendingHandlers != null && pendingHandlers != Sentinel)
                pendingHandlers(sender, e);
        }
    }
}
