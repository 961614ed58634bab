/*
 * Declares the list-style source whose subscribers receive revision enumerators and can cancel.
 */
using System;

namespace Skybound.Selective
{
    public interface ISelector<out T>
    {
        ICancellable Subscribe(Action<IRevisionEnumerator<T>> onNext);
    }
}
