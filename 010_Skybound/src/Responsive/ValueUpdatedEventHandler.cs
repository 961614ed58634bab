/*
 * A lock-free handler list for a changing value. AddHandler atomically appends a handler and then
 * calls it right away with the value it is given. SetValue calls whatever handlers are registered
 * at that moment, and RemoveHandler atomically drops one. No value is stored, so a new handler's
 * first value comes from the caller of AddHandler.
 */
using System;
using System.Collections.Generic;

namespace Skybound.Responsive
{
    public struct ValueUpdatedEventHandler<T>
    {
        private Action<T> _Handlers;
        public void AddHandler(Action<T> handler, T value)
        {
            if (handler == null) return;
            Action<T> nativeHandlers;
            Action<T> pendingHandlers = _Handlers;
            do
            {
                nativeHandlers = pendingHandlers;
                var newHandlers = (Action<T>) Delegate.Combine(nativeHandlers, handler);
                // CompareExchange returns the value it found; if that differs from the one just
                // combined, another thread won, and the loop retries from that value.
                pendingHandlers = System.Threading.Interlocked.CompareExchange(ref _Handlers, newHandlers, nativeHandlers);
            } while (pendingHandlers != nativeHandlers);
            handler(value);
        }

        public void RemoveHandler(Action<T> handler)
        {
            if (handler == null) return;
            Action<T> nativeHandlers;
            Action<T> pendingHandlers = _Handlers;
            do
            {
                nativeHandlers = pendingHandlers;
                var newHandlers = (Action<T>) Delegate.Remove(nativeHandlers, handler);
                pendingHandlers = System.Threading.Interlocked.CompareExchange(ref _Handlers, newHandlers, nativeHandlers);
            } while (pendingHandlers != nativeHandlers);
        }

        public void SetValue(T value)
        {
            // Snapshot the field so that concurrent adds or removes do not change this invocation.
            var handlers = _Handlers;
            if (handlers != null)
                handlers(value);
        }
    }
}
