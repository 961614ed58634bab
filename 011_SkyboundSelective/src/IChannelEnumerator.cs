/*
 * Extends revision enumeration with reading a current value and its presence.
 */
namespace Skybound.Selective
{
    public interface IChannelEnumerator<out T> : IRevisionEnumerator<T>
    {
        bool MoveNext();

        T GetValue(out bool hasValue);
    }
}
