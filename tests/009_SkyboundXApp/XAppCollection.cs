using Xunit;

namespace Skybound.Tests.XApp
{
	// The toolkit runs on one UI thread and keeps static caches (renderers, subscribers), so its
	// tests run alone, one after another.
	[CollectionDefinition("XApp", DisableParallelization = true)]
	public class XAppCollection
	{
	}
}
