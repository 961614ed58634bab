/*
 * Publishes the contents of a selectable buffer collection as revisions. The first subscription
 * creates an output enumerator wired to the publisher's handler and replays every element as an
 * insert at its index; later subscribers get the same replay through Initialize.
 */
using System;
using System.Linq;

namespace Skybound.Selective
{
	internal class SelectableBufferSelector<T> : AbstractSelector<T>
	{
		private readonly ISelectableBufferCollection<T> _Collection;

		public SelectableBufferSelector(ISelectableBufferCollection<T> collection)
		{
			this._Collection = collection;
		}

		public ISelectableBufferCollection<T> Collection
		{
			get { return _Collection; }
		}

		public RevisionEnumerator<T> OutputEnumerator { get; private set; }

		protected sealed override ICancellable OnSubscribe(Action<IRevisionEnumerator<T>> onAvailable)
		{
			// Cancelling the returned source subscription clears OutputEnumerator.
			this.OutputEnumerator = new RevisionEnumerator<T>(onAvailable, Cancellable.Create(() => {
				this.OutputEnumerator = null;
			}));

			// Each element becomes an insert at its position, e.g. [a, b] yields inserts at 0 and
			// 1.
			this.OutputEnumerator.EnqueueRange(this._Collection.Select((s, i) => Revision.CreateInsert(i, s)));
			this.OutputEnumerator.Flush();

			return this.OutputEnumerator;
		}

		protected sealed override void Initialize(RevisionEnumerator<T> subscriber)
		{
			subscriber.EnqueueRange(this._Collection.Select((s, i) => Revision.CreateInsert(i, s)));
			subscriber.Flush();
		}

		protected override void OnLastUnsubscribed()
		{
			// Forwards the last unsubscribe to the collection.
			this.Collection.OnLastUnsubscribed();
		}
	}
}
