/*
 * Adds a flush operation to a cancellable subscription handle.
 */
namespace Skybound.Selective
{
    public interface IFlushCancellable : ICancellable
    {
        void Flush();
    }
}
