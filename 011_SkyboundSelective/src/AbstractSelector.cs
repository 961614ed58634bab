using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Selective
{
	public abstract class AbstractSelector<T> : AbstractPublisher<IRevisionEnumerator<T>, RevisionEnumerator<T>>, ISelector<T>
	{
		protected override RevisionEnumerator<T> CreateOutputEnumerator(Action<IRevisionEnumerator<T>> onAvailable,
			ICancellable cancellable)
		{
			return new RevisionEnumerator<T>(onAvailable, cancellable);
		}

		/// <summary>
		/// The whole batch is read here, so each subscriber gets the same revisions in order,
		/// followed by one Flush.
		/// </summary>
		protected override void OnAvailable(IRevisionEnumerator<T> enumerator)
		{
			var subscriber = this.SingleSubscriber;

			// Performance optimization for when there is only
			// a single subscriber
			if (subscriber != null)
			{
				while (enumerator.MoveNext())
					subscriber.Enqueue(Revision.GetRevision(enumerator));

				subscriber.Flush();
			}
			else
			{
				// If there is more than 1 revision, it will be converted to a list
				//   to avoid repeatedly enumerating.  Otherwise skip the overhead of creating the list.
				if (enumerator.MoveNext())
				{
					// First object goes here...
					Revision<T> firstRevision = Revision.GetRevision(enumerator);

					// Two or more revisions are buffered into a list because the input enumerator
					// can be read only once but every subscriber needs them all.
					if (enumerator.MoveNext())
					{
						// So we now know there are at least 2 revisions.
						var revisionList = new List<Revision<T>>() {
							firstRevision,					// ... and from there
							Revision.GetRevision(enumerator)   //     the second goes here.
						};

						while (enumerator.MoveNext())
							revisionList.Add(Revision.GetRevision(enumerator));

						// The same revision objects are handed to every subscriber.
						foreach (var subscriberEnumerator in EnumerateSubscribers())
						{
							subscriberEnumerator.EnqueueRange(revisionList);
							subscriberEnumerator.Flush();
						}
					}
					else
					{
						// There was only 1 revision.
						foreach (var subscriberEnumerator in EnumerateSubscribers())
						{
							subscriberEnumerator.Enqueue(firstRevision);
							subscriberEnumerator.Flush();
						}
					}
				}
			}
		}
	}
}
