/*
 * Declares an internal list that is told when its last subscriber leaves.
 */
using System.Collections.Generic;

namespace Skybound.Selective
{
    internal interface ISelectableBufferCollection<T> : IReadOnlyList<T>
    {
        void OnLastUnsubscribed();
    }
}
