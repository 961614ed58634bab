/*
 * Declares a push source whose subscribers receive enumerators and can cancel.
 */
using System;

namespace Skybound.Selective
{
    public interface IChannel<out T>
    {
        ICancellable Subscribe(Action<IChannelEnumerator<T>> onAvailable);
    }
}
