namespace Skybound.Selective
{
    public interface IEmptyPublisher<out T> : IInvariantPublisher<T>, IChannel<T>
    {
    }
}
