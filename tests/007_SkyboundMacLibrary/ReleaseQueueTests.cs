/*
 * ReleaseQueue holds pointers until Flush hands each to its release callback. The queue is static,
 * so the test's entries are shared with any other user in the process.
 */
using System;
using System.Collections.Generic;
using Skybound.MacLibrary;
using Xunit;

namespace Skybound.Tests.MacLibrary
{
	public class ReleaseQueueTests
	{
		[Fact]
		public void QueuedReleaseWaitsForFlushAndReleasedMarkerIsRefused()
		{
			var released = new List<IntPtr>();
			// Enqueue alone must not call the callback.
			ReleaseQueue.Enqueue(new IntPtr(5), true, released.Add);
			Assert.Empty(released);

			ReleaseQueue.Flush();
			Assert.Equal(new[] { new IntPtr(5) }, released);

			// Enqueuing the pointer value -1 throws and never reaches the callback.
			Assert.Throws<Exception>(() => ReleaseQueue.Enqueue(new IntPtr(-1), false, released.Add));
			Assert.Single(released);
		}
	}
}
