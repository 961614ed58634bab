/*
 * Declares a readable list that can also supply a selector over itself.
 */
using System.Collections.Generic;
namespace Skybound.Selective
{
    public interface ISelectableBuffer<out T> : IReadOnlyList<T>
    {
        ISelector<T> GetSelector();
    }
}
