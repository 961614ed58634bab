/*
 * Checks the reactive channels. A subscriber to a projected ValueChannel gets the current value
 * and then each change until it cancels. A selector chained through Where, Concat and Select over
 * two collections delivers into a buffer that tracks inserts, removals and additions. Cancelling a
 * source's last subscription leaves that source unsubscribed.
 */
using System.Collections.Generic;
using Skybound.Selective;
using Xunit;

namespace Skybound.Tests.Selective
{
	public class ChannelTests
	{
		[Fact]
		public void SubscriberReceivesChangesUntilCancelled()
		{
			var channel = new ValueChannel<int>(1);
			var seen = new List<int>();
			// SubscribeLatest delivers the current value at once, which is why 10 comes before the
			// 20 from the change.
			var subscription = channel.Select(v => v * 10).SubscribeLatest(o => seen.Add(o.Value));

			channel.Value = 2;
			subscription.Cancel();
			channel.Value = 3;

			Assert.Equal(new[] { 10, 20 }, seen);
			Assert.False(channel.IsSubscribed);
		}

		[Fact]
		public void SelectorFollowsCollectionThroughOperators()
		{
			var first = new SelectableCollection<int>(new[] { 1, 2, 3 });
			var second = new SelectableCollection<int>(new[] { 10 });
			var buffer = first.GetSelector().Where(v => v != 2).Concat(second.GetSelector()).Select(v => v + 1).SubscribeBuffer();
			var count = 0;
			var anySub = second.GetSelector().Any().SubscribeLatest(o => count += o.Value ? 1 : 0);

			first.Insert(0, 5);
			first.RemoveAt(2);
			second.Add(20);
			// Trace: first becomes 5, 1, 3 after the insert and the removal at index 2 (the value
			// 2), and second becomes 10, 20. Filtering out 2, concatenating and adding one gives
			// 6, 2, 4, 11, 21.
			Assert.Equal(new[] { 6, 2, 4, 11, 21 }, buffer);

			buffer.Cancel();
			first.Add(7);
			Assert.Equal(new[] { 6, 2, 4, 11, 21 }, buffer);
			Assert.False(first.IsSubscribed);
			anySub.Cancel();
			// Any was true from the moment of subscribing and never changed, so it delivered true
			// once.
			Assert.Equal(1, count);

			var moved = new SelectableCollection<string>(new[] { "a", "b", "c" });
			var movedBuffer = moved.GetSelector().SubscribeBuffer();
			// The two revisions are applied together and amount to moving "a" to the end; the
			// buffer shows that final order.
			moved.ApplyRevisions(p => { p.RemoveAt(0); p.Insert(2, "a"); });
			Assert.Equal(new[] { "b", "c", "a" }, movedBuffer);
		}
	}
}
