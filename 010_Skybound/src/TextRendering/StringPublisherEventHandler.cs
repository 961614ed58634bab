/*
 * Delegate signature for handlers of string publisher events.
 */
namespace Skybound.TextRendering {
	public delegate void StringPublisherEventHandler(object sender, StringPublisherEventArgs e);
}
