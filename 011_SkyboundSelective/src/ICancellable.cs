/*
 * Declares the single operation for stopping an active subscription.
 */
namespace Skybound.Selective
{
    public interface ICancellable
    {
        void Cancel();
    }
}
