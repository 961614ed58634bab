/*
 * Immutable key pairing a browser identifier with a frame identifier; its hash is the XOR of the
 * two identifiers' hashes.
 */
namespace Skybound.XBrowse.Chrome
{
	internal struct CefBrowserFrameKey
	{
		public readonly long FrameIdentifier;
		public readonly long BrowserIdentifier;

		public CefBrowserFrameKey(long browserIdentifier, long frameIdentifier)
		{
			FrameIdentifier = frameIdentifier;
			BrowserIdentifier = browserIdentifier;
		}

		public override int GetHashCode()
		{
			return FrameIdentifier.GetHashCode() ^ BrowserIdentifier.GetHashCode();
		}
	}
}
