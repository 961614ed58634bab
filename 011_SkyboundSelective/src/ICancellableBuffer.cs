namespace Skybound.Selective
{
    public interface ICancellableBuffer<out T> : ISelectableBuffer<T>, ICancellable
    {
    }
}
