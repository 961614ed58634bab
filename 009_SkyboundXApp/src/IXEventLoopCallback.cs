/*
 * An event loop callback that can be reset or cancelled.
 */
namespace Skybound.XApp
{
	public interface IXEventLoopCallback
	{
		void Reset();
		void Cancel();
	}
}
