using System.Collections.Generic;

namespace Skybound.Selective
{
    public interface IInvariantPublisher<out T> : IReadOnlyList<T>, ISelector<T>
    {
    }
}
