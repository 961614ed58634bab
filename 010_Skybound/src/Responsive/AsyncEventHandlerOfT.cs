using System;
using System.Threading.Tasks;

namespace Skybound.Responsive
{
	/// <summary>
	/// Represents the method that handles an event asynchronously; the raiser awaits the returned
	/// task (see <see cref="AsyncEventHandler.Run{TEventArgs}"/>). A handler may return null when it
	/// has nothing to wait for.
	/// </summary>
	public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e) where TEventArgs : EventArgs;
}
