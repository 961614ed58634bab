using System;
using System.Collections.Generic;

namespace Skybound.Selective
{
	/// <summary>
	/// Shares one subscription to the underlying source among all subscribers; the source is
	/// subscribed on the first subscriber and cancelled when the last one leaves.
	/// </summary>
	public abstract class AbstractPublisher<TInputEnumerator, TOutputEnumerator>
		where TInputEnumerator : ICancellable
		where TOutputEnumerator : class, ICancellable
	{
		// Non-null while the publisher holds a subscription to its underlying source.
		private ICancellable SingleSubscription;

		// SubscriberOrList:
		//    If the pipeline has no subscribers, the field contains null.
		//    If the pipeline has exactly one subscriber, the field contains a reference to that subscriber.
		//    If the pipeline has multiple subscribers, the field contains a reference to a linked list of
		//        subscribers.

		private object SubscriberOrList;

		// The SubscriberNextNode and SubscriberFinalNextNode fields let EnumerateSubscribers continue safely
		// while subscribers are added or removed during enumeration.

		private LinkedListNode<TOutputEnumerator> SubscriberNextNode;
		private LinkedListNode<TOutputEnumerator> SubscriberFinalNextNode;
		
		protected AbstractPublisher()
		{}
		
		public bool IsSubscribed
		{
			get { return (SingleSubscription != null); }
		}

		protected abstract TOutputEnumerator CreateOutputEnumerator(Action<TInputEnumerator> onAvailable, ICancellable cancellable);
		
		protected abstract ICancellable OnSubscribe(Action<TInputEnumerator> onAvailable);
		
		protected abstract void Initialize(TOutputEnumerator subscriber);

		protected abstract void OnAvailable(TInputEnumerator enumerator);
		
		public ICancellable Subscribe(Action<TInputEnumerator> onAvailable)
		{
			TOutputEnumerator subscriberEnumerator = null;
			// Cancelling is idempotent because Cancellable wraps it; subscriberEnumerator is
			// nulled on removal so a second call does nothing.
			ICancellable unsubscriber = Cancellable.Create(() => {
				if (subscriberEnumerator != null)
				{
					TOutputEnumerator subscriberEnumeratorLocal = subscriberEnumerator;

					// The sole subscriber leaving tears down the source subscription before
					// OnLastUnsubscribed runs.
					if (SubscriberOrList == subscriberEnumerator)
					{
						ICancellable subscriptionLocal = this.SingleSubscription;

						subscriberEnumerator = null;
						this.SingleSubscription = null;
						this.SubscriberOrList = null;

						if (subscriptionLocal != null)
							subscriptionLocal.Cancel();

						this.OnLastUnsubscribed();
					}
					else
					{
						var subscriberList = SubscriberOrList as LinkedList<TOutputEnumerator>;

						if (subscriberList != null)
						{
							LinkedListNode<TOutputEnumerator> node = subscriberList.Find(subscriberEnumerator);

							if (node != null)
							{
								// Remember: SubscriberNextNode and SubscriberFinalNextNode are for
								// EnumerateSubscribers.  They must be advanced before the node
								// is removed!
								if (ReferenceEquals(node, this.SubscriberNextNode))
									this.SubscriberNextNode = node.Next;

								if (ReferenceEquals(node, this.SubscriberFinalNextNode))
									this.SubscriberFinalNextNode = node.Next;

								subscriberList.Remove(node);

								// The pipeline shouldn't hold onto this reference anymore.
								subscriberEnumerator = null;

								if (subscriberList.Count == 0)
								{
									SubscriberOrList = null;

									ICancellable subscriptionLocal = this.SingleSubscription;
									this.SingleSubscription = null;

									if (subscriptionLocal != null)
										subscriptionLocal.Cancel();

									this.OnLastUnsubscribed();
								}
							}
						}
					}

					// The subscriber's own enumerator is cancelled even when it was not found in
					// the list.
					subscriberEnumeratorLocal.Cancel();
				}
			});
			subscriberEnumerator = CreateOutputEnumerator(onAvailable, unsubscriber);

			// If the pipeline has no subscribers...
			if (SubscriberOrList == null)
			{
				SubscriberOrList = subscriberEnumerator;
					
				ICancellable onSubscribeResult = null;
				// Created before OnSubscribe so IsSubscribed is true during OnSubscribe, and
				// cancelling it later reaches onSubscribeResult once assigned.
				SingleSubscription = Cancellable.Create(() => {
					if (onSubscribeResult != null)
						onSubscribeResult.Cancel();
				});
				// The first subscriber gets no Initialize call; it receives its first data through
				// OnAvailable from the source.
				onSubscribeResult = OnSubscribe(OnAvailable);

				// If the subscriber was cancelled during OnSubscribe, release the source subscription
				if (subscriberEnumerator == null && onSubscribeResult != null)
					onSubscribeResult.Cancel();
			}
			else
			{
				var subscriberRef = SubscriberOrList as TOutputEnumerator;

				if (subscriberRef != null)
				{
					// If the pipeline has 1 subscriber...
					var subscriberList = new LinkedList<TOutputEnumerator>();

					subscriberList.AddLast(subscriberRef);
					subscriberList.AddLast(subscriberEnumerator);
					SubscriberOrList = subscriberList;

					Initialize(subscriberEnumerator);
				}
				else
				{
					var subscriberList = SubscriberOrList as LinkedList<TOutputEnumerator>;

					if (subscriberList != null)
					{
						LinkedListNode<TOutputEnumerator> subscriberListNode = subscriberList.AddLast(subscriberEnumerator);
						// A subscriber added during enumeration marks the stop point so
						// EnumerateSubscribers does not reach it; it gets its data from Initialize
						// instead.
						if (SubscriberNextNode != null && SubscriberFinalNextNode == null)
							SubscriberFinalNextNode = subscriberListNode;

						Initialize(subscriberEnumerator);
					}
				}
			}

			return unsubscriber;
		}
		
		protected virtual void OnLastUnsubscribed()
		{}
		
		protected TOutputEnumerator SingleSubscriber
		{
			get { return SubscriberOrList as TOutputEnumerator; }
		}

		/// <summary>
		/// Lazy; the list walk reads SubscriberNextNode after each yield, so a subscriber removed
		/// while being visited does not break the walk.
		/// </summary>
		protected internal IEnumerable<TOutputEnumerator> EnumerateSubscribers()
		{
			TOutputEnumerator subscriber = SubscriberOrList as TOutputEnumerator;

			if (subscriber != null)
				yield return subscriber;
			else
			{
				var subscriberList = SubscriberOrList as LinkedList<TOutputEnumerator>;

				if (subscriberList != null)
				{
					this.SubscriberFinalNextNode = null;

					// The loop stops at SubscriberFinalNextNode, which is null unless a subscriber
					// was added mid-walk.
					for (LinkedListNode<TOutputEnumerator> node = subscriberList.First; !ReferenceEquals(node, this.SubscriberFinalNextNode); node = this.SubscriberNextNode)
					{
						this.SubscriberNextNode = node.Next;
						yield return node.Value;
					}

					// For good measure
					this.SubscriberFinalNextNode = null;
				}
			}
		}
	}
}
