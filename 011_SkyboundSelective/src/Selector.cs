#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Skybound.Selective {

	/// <summary>
	/// Provides factory methods for creating and extension methods for manipulating
	/// values of types <see cref="ISelector&lt;T>"/>: live sequences that publish each change as
	/// insert and remove revisions.
	/// </summary>
	public static class Selector {

		#region Creation

		/// <summary>
		/// Creates a new selector that invokes a custom subscribe function when the first subscriber arrives.
		/// Later subscribers receive the current items as inserts.
		/// </summary>
		public static ISelector<T> Create<T> (Func<Action<IRevisionEnumerator<T>>, ICancellable> subscribe) {
			if (subscribe == null) {
				throw new ArgumentNullException("subscribe");
			}
			return new AnonymousSelector<T>(subscribe);
		}

		private class AnonymousSelector<T>: AbstractSelector<T> {

			private readonly Func<Action<IRevisionEnumerator<T>>, ICancellable> _Subscribe;

			// The items published so far, kept so that a later subscriber starts from them.
			private readonly List<T> Items = new List<T>();

			public AnonymousSelector (Func<Action<IRevisionEnumerator<T>>, ICancellable> subscribe) {
				_Subscribe = subscribe;
			}

			protected override ICancellable OnSubscribe (Action<IRevisionEnumerator<T>> onAvailable) {
				return _Subscribe(onAvailable);
			}

			protected override void OnAvailable (IRevisionEnumerator<T> enumerator) {
				var revisions = new List<Revision<T>>();
				while (enumerator.MoveNext()) {
					var revision = Revision.GetRevision(enumerator);
					revision.Apply(Items);
					revisions.Add(revision);
				}
				foreach (var subscriber in EnumerateSubscribers()) {
					subscriber.EnqueueRange(revisions);
					subscriber.Flush();
				}
			}

			protected override void Initialize (RevisionEnumerator<T> subscriber) {
				for (int i = 0; i < Items.Count; i++) {
					subscriber.Enqueue(Revision.CreateInsert(i, Items[i]));
				}
				subscriber.Flush();
			}

			protected override void OnLastUnsubscribed () {
				Items.Clear();
			}
		}

		/// <summary>
		/// Returns a selector that contains no items.
		/// </summary>
		public static ISelector<T> Empty<T> () {
			return EmptyPublisher<T>.Instance;
		}

		/// <summary>
		/// Returns a selector that contains only the specified item.
		/// </summary>
		public static ISelector<T> Invariant<T> (T value) {
			return new SinglePublisher<T>(value);
		}

		/// <summary>
		/// Returns a selector that contains the optional's value, or no items if it is empty.
		/// </summary>
		public static ISelector<T> ToSelector<T> (this Optional<T> optional) {
			return optional.HasValue ? Invariant(optional.Value) : Empty<T>();
		}

		/// <summary>
		/// Returns a selector of the items of a sequence, read once.
		/// </summary>
		public static ISelector<T> ToSelector<T> (this IEnumerable<T> items) {
			if (items == null) {
				throw new ArgumentNullException("items");
			}
			return new InvariantSelector<T>(new List<T>(items).ToArray());
		}

		/// <summary>
		/// Returns a selector of zero or one item that follows the value of a channel.
		/// </summary>
		public static ISelector<T> AsSelector<T> (this IChannel<T> channel) {
			if (channel == null) {
				throw new ArgumentNullException("channel");
			}
			// Empty and invariant channels are already selectors.
			var invariant = channel as IInvariantPublisher<T>;
			if (invariant != null) {
				return invariant;
			}
			// A channel enumerator reports each change of value as the removal of the old value
			// and the insertion of the new one at index 0.
			return Create<T>(onNext => channel.Subscribe(enumerator => onNext(enumerator)));
		}

		#endregion

		#region Projection

		/// <summary>
		/// Projects each item of a selector to a selector and flattens the results into one selector,
		/// in the order of the source items.
		/// </summary>
		public static ISelector<TResult> SelectMany<TSource, TResult> (this ISelector<TSource> source, Func<TSource, ISelector<TResult>> selector) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (selector == null) {
				throw new ArgumentNullException("selector");
			}
			if (source is IEmptyPublisher<TSource>) {
				return Empty<TResult>();
			}
			return Create<TResult>(onNext => {
				var inners = new List<InnerSelection<TResult>>();
				var output = new RevisionEnumerator<TResult>(onNext, null);
				var subscription = source.Subscribe(sourceEnumerator => {
					while (sourceEnumerator.MoveNext()) {
						int index;
						RevisionOperation operation;
						RevisionHint hint;
						var item = sourceEnumerator.GetRevision(out index, out operation, out hint);
						if (operation == RevisionOperation.Insert) {
							var inner = new InnerSelection<TResult>();
							inners.Insert(index, inner);
							var innerSubscription = (selector(item) ?? Empty<TResult>()).Subscribe(innerEnumerator => {
								if (inner.Cancelled) {
									return;
								}
								// The inner items start after the items of every inner selection before it.
								int offset = 0;
								for (int i = 0; inners[i] != inner; i++) {
									offset += inners[i].Items.Count;
								}
								while (innerEnumerator.MoveNext()) {
									var revision = Revision.GetRevision(innerEnumerator);
									revision.Apply(inner.Items);
									revision.Index += offset;
									output.Enqueue(revision);
								}
								output.Flush();
							});
							if (inner.Cancelled) {
								innerSubscription.Cancel();
							} else {
								inner.Subscription = innerSubscription;
							}
						} else {
							var inner = inners[index];
							int offset = 0;
							for (int i = 0; i < index; i++) {
								offset += inners[i].Items.Count;
							}
							inner.Cancel();
							inners.RemoveAt(index);
							for (int i = inner.Items.Count - 1; i >= 0; i--) {
								output.Enqueue(Revision.CreateRemove(offset + i, inner.Items[i]));
							}
						}
					}
					output.Flush();
				});
				return Cancellable.Create(() => {
					subscription.Cancel();
					foreach (var inner in inners) {
						inner.Cancel();
					}
					inners.Clear();
					output.Cancel();
				});
			});
		}

		private sealed class InnerSelection<T> {

			public readonly List<T> Items = new List<T>();

			public ICancellable Subscription;

			public bool Cancelled;

			public void Cancel () {
				Cancelled = true;
				if (Subscription != null) {
					var subscription = Subscription;
					Subscription = null;
					subscription.Cancel();
				}
			}
		}

		/// <summary>
		/// Projects each item of a selector into a new item.
		/// </summary>
		public static ISelector<TResult> Select<TSource, TResult> (this ISelector<TSource> source, Func<TSource, TResult> resultSelector) {
			if (resultSelector == null) {
				throw new ArgumentNullException("resultSelector");
			}
			return source.SelectMany(item => Invariant(resultSelector(item)));
		}

		/// <summary>
		/// Projects each item of a selector into a new item that is disposed when its source item is
		/// removed or the subscription is cancelled.
		/// </summary>
		public static ISelector<TResult> SelectDisposable<TSource, TResult> (this ISelector<TSource> source, Func<TSource, TResult> create) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (create == null) {
				throw new ArgumentNullException("create");
			}
			return Create<TResult>(onNext => {
				var results = new List<TResult>();
				var removed = new List<TResult>();
				var output = new RevisionEnumerator<TResult>(onNext, null);
				var subscription = source.Subscribe(sourceEnumerator => {
					while (sourceEnumerator.MoveNext()) {
						var revision = Revision.GetRevision(sourceEnumerator);
						if (revision.Operation == RevisionOperation.Insert) {
							var result = create(revision.Item);
							results.Insert(revision.Index, result);
							output.Enqueue(Revision.CreateInsert(revision.Index, result));
						} else {
							var result = results[revision.Index];
							results.RemoveAt(revision.Index);
							removed.Add(result);
							output.Enqueue(Revision.CreateRemove(revision.Index, result));
						}
					}
					output.Flush();
					// Removed items are disposed once the subscriber has seen their removal.
					foreach (var result in removed) {
						Dispose(result);
					}
					removed.Clear();
				});
				return Cancellable.Create(() => {
					subscription.Cancel();
					output.Cancel();
					foreach (var result in results) {
						Dispose(result);
					}
					results.Clear();
				});
			});
		}

		private static void Dispose<T> (T item) {
			var disposable = item as IDisposable;
			if (disposable != null) {
				disposable.Dispose();
			}
		}

		/// <summary>
		/// Filters the items of a selector based on a predicate.
		/// </summary>
		public static ISelector<T> Where<T> (this ISelector<T> source, Func<T, bool> predicate) {
			if (predicate == null) {
				throw new ArgumentNullException("predicate");
			}
			return source.SelectMany(item => predicate(item) ? Invariant(item) : Empty<T>());
		}

		/// <summary>
		/// Filters the items of a selector based on a variant predicate; an item is present while its
		/// predicate channel produces true.
		/// </summary>
		public static ISelector<T> Where<T> (this ISelector<T> source, Func<T, IChannel<bool>> variantPredicate) {
			if (variantPredicate == null) {
				throw new ArgumentNullException("variantPredicate");
			}
			return source.SelectMany(item => AsSelector(Channel.Where(Channel.Invariant(item), variantPredicate)));
		}

		/// <summary>
		/// Concatenates two selectors: the items of the first, followed by the items of the second.
		/// </summary>
		public static ISelector<T> Concat<T> (this ISelector<T> first, ISelector<T> second) {
			if (first == null) {
				throw new ArgumentNullException("first");
			}
			if (second == null) {
				throw new ArgumentNullException("second");
			}
			return ToSelector(new[] { first, second }).SelectMany(selector => selector);
		}

		/// <summary>
		/// Returns the items of a selector after the specified number of leading items.
		/// </summary>
		public static ISelector<T> Skip<T> (this ISelector<T> source, int count) {
			return Derive(source, items => items.Count > count ? items.GetRange(Math.Max(count, 0), items.Count - Math.Max(count, 0)) : new List<T>());
		}

		/// <summary>
		/// Returns the items of a selector in reverse order.
		/// </summary>
		public static ISelector<T> Reverse<T> (this ISelector<T> source) {
			return Derive(source, items => {
				var reversed = new List<T>(items);
				reversed.Reverse();
				return reversed;
			});
		}

		/// <summary>
		/// Publishes the items that a function computes from the whole source list, as the
		/// revisions that turn the previous result into the new one.
		/// </summary>
		private static ISelector<T> Derive<T> (ISelector<T> source, Func<List<T>, List<T>> compute) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			return Create<T>(onNext => {
				var items = new List<T>();
				var current = new List<T>();
				var output = new RevisionEnumerator<T>(onNext, null);
				var subscription = source.Subscribe(enumerator => {
					while (enumerator.MoveNext()) {
						Revision.GetRevision(enumerator).Apply(items);
					}
					var next = compute(items);
					// Only the span between the unchanged head and tail is replaced.
					var comparer = EqualityComparer<T>.Default;
					int start = 0;
					while (start < current.Count && start < next.Count && comparer.Equals(current[start], next[start])) {
						start++;
					}
					int end = 0;
					while (end < current.Count - start && end < next.Count - start && comparer.Equals(current[current.Count - 1 - end], next[next.Count - 1 - end])) {
						end++;
					}
					for (int i = current.Count - end - 1; i >= start; i--) {
						output.Enqueue(Revision.CreateRemove(i, current[i]));
						current.RemoveAt(i);
					}
					for (int i = start; i < next.Count - end; i++) {
						output.Enqueue(Revision.CreateInsert(i, next[i]));
						current.Insert(i, next[i]);
					}
					output.Flush();
				});
				return subscription.CancelWith(output);
			});
		}

		/// <summary>
		/// Returns each item of a selector followed, depth first, by the items that
		/// <paramref name="getNext"/> selects from it recursively.
		/// </summary>
		public static ISelector<T> SelectManyRecursive<T> (this ISelector<T> source, Func<T, ISelector<T>> getNext) {
			if (getNext == null) {
				throw new ArgumentNullException("getNext");
			}
			// The next level is subscribed only when its item is present, which ends the recursion
			// at items whose next selector is empty.
			return source.SelectMany(item => Invariant(item).Concat(SelectManyRecursive(getNext(item) ?? Empty<T>(), getNext)));
		}

		/// <summary>
		/// Returns the value of a channel followed by the values that <paramref name="getNext"/>
		/// produces from it recursively, such as a chain of parents.
		/// </summary>
		public static ISelector<T> SelectManyRecursive<T> (this IChannel<T> source, Func<T, IChannel<T>> getNext) {
			if (getNext == null) {
				throw new ArgumentNullException("getNext");
			}
			return SelectManyRecursive(AsSelector(source), item => AsSelector(getNext(item) ?? Channel.Empty<T>()));
		}

		/// <summary>
		/// Calls an action with each batch of revisions before the returned selector publishes them.
		/// </summary>
		public static ISelector<T> Do<T> (this ISelector<T> source, Action<IRevisionEnumerator<T>> action) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (action == null) {
				throw new ArgumentNullException("action");
			}
			return Create<T>(onNext => {
				var actionEnumerator = new RevisionEnumerator<T>(action, null);
				var passEnumerator = new RevisionEnumerator<T>(onNext, null);
				var subscription = source.Subscribe(enumerator => {
					var revisions = new List<Revision<T>>();
					while (enumerator.MoveNext()) {
						revisions.Add(Revision.GetRevision(enumerator));
					}
					actionEnumerator.EnqueueRange(revisions);
					actionEnumerator.Flush();
					passEnumerator.EnqueueRange(revisions);
					passEnumerator.Flush();
				});
				return subscription.CancelWith(actionEnumerator).CancelWith(passEnumerator);
			});
		}

		#endregion

		#region Channels over Selectors

		/// <summary>
		/// Produces a value computed from the whole list of items whenever the selector changes.
		/// </summary>
		private static IChannel<TResult> Evaluate<T, TResult> (ISelector<T> source, Func<List<T>, Optional<TResult>> getValue) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			return Channel.Create<TResult>(onAvailable => {
				var items = new List<T>();
				var output = new ChannelEnumerator<TResult>(onAvailable, null);
				Action update = () => {
					var value = getValue(items);
					output.Yield(value.HasValue ? value.Value : default(TResult), value.HasValue);
				};
				var subscription = source.Subscribe(enumerator => {
					while (enumerator.MoveNext()) {
						Revision.GetRevision(enumerator).Apply(items);
					}
					update();
				});
				// A selector with no items may publish nothing, so the value of the empty list is
				// produced here; an equal value is not produced twice.
				update();
				return subscription;
			});
		}

		/// <summary>
		/// Produces true while the selector contains any item.
		/// </summary>
		public static IChannel<bool> Any<T> (this ISelector<T> source) {
			return Evaluate(source, items => Optional.Value(items.Count > 0));
		}

		/// <summary>
		/// Produces true while the selector contains the specified item.
		/// </summary>
		public static IChannel<bool> Contains<T> (this ISelector<T> source, T value, IEqualityComparer<T> comparer = null) {
			var equality = comparer ?? EqualityComparer<T>.Default;
			return Evaluate(source, items => Optional.Value(items.FindIndex(item => equality.Equals(item, value)) >= 0));
		}

		/// <summary>
		/// Produces the first item of the selector whose predicate channel produces true, or no value.
		/// </summary>
		public static IChannel<T> First<T> (this ISelector<T> source, Func<T, IChannel<bool>> variantPredicate) {
			return Evaluate(source.Where(variantPredicate), items => items.Count > 0 ? Optional.Value(items[0]) : Optional<T>.Empty);
		}

		/// <summary>
		/// Produces the first item of the selector, or no value while it is empty.
		/// </summary>
		public static IChannel<T> First<T> (this ISelector<T> source) {
			return Evaluate(source, items => items.Count > 0 ? Optional.Value(items[0]) : Optional<T>.Empty);
		}

		/// <summary>
		/// Produces the last item of the selector, or no value while it is empty.
		/// </summary>
		public static IChannel<T> Last<T> (this ISelector<T> source) {
			return Evaluate(source, items => items.Count > 0 ? Optional.Value(items[items.Count - 1]) : Optional<T>.Empty);
		}

		/// <summary>
		/// Produces the result of applying an accumulator over the items of the selector, in order,
		/// starting from the seed.
		/// </summary>
		public static IChannel<TAccumulate> Aggregate<T, TAccumulate> (this ISelector<T> source, TAccumulate seed, Func<TAccumulate, T, TAccumulate> func) {
			if (func == null) {
				throw new ArgumentNullException("func");
			}
			return Evaluate(source, items => {
				var result = seed;
				foreach (var item in items) {
					result = func(result, item);
				}
				return Optional.Value(result);
			});
		}

		#endregion

		#region Subscription

		/// <summary>
		/// Calls <paramref name="onNext"/> with each revision of the selector.
		/// </summary>
		public static ICancellable SubscribeRevisions<T> (this ISelector<T> source, Action<Revision<T>> onNext) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (onNext == null) {
				throw new ArgumentNullException("onNext");
			}
			return source.Subscribe(enumerator => {
				while (enumerator.MoveNext()) {
					onNext(Revision.GetRevision(enumerator));
				}
			});
		}

		/// <summary>
		/// Subscribes to the selector and keeps its items in a buffer, which may itself be selected;
		/// cancelling the buffer ends the subscription.
		/// </summary>
		public static ICancellableBuffer<T> SubscribeBuffer<T> (this ISelector<T> source) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			var buffer = new CancellableBuffer<T>();
			buffer.Subscription = source.Subscribe(buffer.Collection.ApplyRevisionsFromEnumerator);
			return buffer;
		}

		private sealed class CancellableBuffer<T>: ICancellableBuffer<T> {

			public readonly SelectableCollection<T> Collection = new SelectableCollection<T>();

			public ICancellable Subscription;

			public int Count {
				get { return Collection.Count; }
			}

			public T this[int index] {
				get { return Collection[index]; }
			}

			public ISelector<T> GetSelector () {
				return Collection.GetSelector();
			}

			public IEnumerator<T> GetEnumerator () {
				return Collection.GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator () {
				return Collection.GetEnumerator();
			}

			public void Cancel () {
				Subscription.Cancel();
			}
		}

		/// <summary>
		/// Applies a patch to each item present in the selector, unapplies it from each item removed,
		/// and returns the action that unapplies every patch and ends the subscription.
		/// </summary>
		public static Action ApplyPatch<T> (this ISelector<T> source, Action<T> apply, Action<T> unapply) {
			if (apply == null) {
				throw new ArgumentNullException("apply");
			}
			if (unapply == null) {
				throw new ArgumentNullException("unapply");
			}
			return source.ApplyPatch<T>(item => {
				apply(item);
				return () => unapply(item);
			});
		}

		/// <summary>
		/// Applies a patch to each item present in the selector; the action returned for an item runs
		/// when that item is removed, and for every item when the returned action is called.
		/// </summary>
		public static Action ApplyPatch<T> (this ISelector<T> source, Func<T, Action> apply) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (apply == null) {
				throw new ArgumentNullException("apply");
			}
			var unapplies = new List<Action>();
			var subscription = source.Subscribe(enumerator => {
				while (enumerator.MoveNext()) {
					var revision = Revision.GetRevision(enumerator);
					if (revision.Operation == RevisionOperation.Insert) {
						unapplies.Insert(revision.Index, apply(revision.Item));
					} else {
						var unapply = unapplies[revision.Index];
						unapplies.RemoveAt(revision.Index);
						if (unapply != null) {
							unapply();
						}
					}
				}
			});
			return () => {
				subscription.Cancel();
				var remaining = unapplies.ToArray();
				unapplies.Clear();
				foreach (var unapply in remaining) {
					if (unapply != null) {
						unapply();
					}
				}
			};
		}

		/// <summary>
		/// Returns a patch that keeps a list's items in step with the items of the selector: an inserted
		/// item takes the list item whose source equals it, or a new one from <paramref name="create"/>,
		/// and a removed item leaves the list. The action the patch returns ends the subscription and
		/// removes the items the patch put in.
		/// </summary>
		public static Func<IList<TTarget>, Action> ApplyPatchConversion<TSource, TTarget> (ISelector<TSource> source, Func<TTarget, TSource> getSource, Func<TSource, TTarget> create, Func<TSource, TSource, bool> equals) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (getSource == null) {
				throw new ArgumentNullException("getSource");
			}
			if (create == null) {
				throw new ArgumentNullException("create");
			}
			if (equals == null) {
				throw new ArgumentNullException("equals");
			}
			return list => {
				var placed = new List<TTarget>();
				var subscription = source.SubscribeRevisions(revision => {
					if (revision.Operation == RevisionOperation.Insert) {
						int existing = IndexOf(list, item => !placed.Contains(item) && equals(getSource(item), revision.Item));
						TTarget target;
						if (existing >= 0) {
							target = list[existing];
							list.RemoveAt(existing);
						} else {
							target = create(revision.Item);
						}
						list.Insert(revision.Index, target);
						placed.Add(target);
					} else {
						placed.Remove(list[revision.Index]);
						list.RemoveAt(revision.Index);
					}
				});
				return () => {
					subscription.Cancel();
					foreach (var target in placed) {
						list.Remove(target);
					}
					placed.Clear();
				};
			};
		}

		private static int IndexOf<T> (IList<T> list, Func<T, bool> match) {
			for (int i = 0; i < list.Count; i++) {
				if (match(list[i])) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Applies a patch to a list and returns the action that undoes it.
		/// </summary>
		public static Action Apply<T> (this IList<T> list, Func<IList<T>, Action> patch) {
			if (list == null) {
				throw new ArgumentNullException("list");
			}
			if (patch == null) {
				throw new ArgumentNullException("patch");
			}
			return patch(list);
		}

		/// <summary>
		/// Runs an asynchronous patch for each value of the channel; a change of value cancels the
		/// running patch and, once it ends, runs <paramref name="unapply"/> before the next patch starts.
		/// </summary>
		public static Action ApplyPatchAsync<T> (this IChannel<T> source, Func<T, CancellationToken, Task> apply, Func<T, Task> unapply) {
			if (apply == null) {
				throw new ArgumentNullException("apply");
			}
			if (unapply == null) {
				throw new ArgumentNullException("unapply");
			}
			return source.ApplyPatchAsync<T>(async (value, token) => {
				await apply(value, token);
				return () => unapply(value);
			});
		}

		/// <summary>
		/// Runs an asynchronous patch for each value of the channel; a change of value cancels the
		/// running patch and, once it ends, runs the revert function it returned before the next patch
		/// starts. The returned action ends the subscription and reverts the last patch.
		/// </summary>
		public static Action ApplyPatchAsync<T> (this IChannel<T> source, Func<T, CancellationToken, Task<Func<Task>>> apply) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (apply == null) {
				throw new ArgumentNullException("apply");
			}
			CancellationTokenSource cancellation = null;
			Task<Func<Task>> applied = null;
			Task reverted = Task.FromResult(0);
			Action revert = () => {
				if (cancellation != null) {
					cancellation.Cancel();
					reverted = RevertAsync(applied);
					cancellation = null;
					applied = null;
				}
			};
			var subscription = source.Subscribe(enumerator => {
				bool hasValue;
				var value = enumerator.GetLatest(out hasValue);
				revert();
				if (hasValue) {
					cancellation = new CancellationTokenSource();
					applied = ApplyAfterAsync(reverted, value, cancellation.Token, apply);
				}
			});
			return () => {
				subscription.Cancel();
				revert();
			};
		}

		private static async Task<Func<Task>> ApplyAfterAsync<T> (Task reverted, T value, CancellationToken token, Func<T, CancellationToken, Task<Func<Task>>> apply) {
			await reverted;
			token.ThrowIfCancellationRequested();
			return await apply(value, token);
		}

		private static async Task RevertAsync (Task<Func<Task>> applied) {
			Func<Task> unapply;
			try {
				unapply = await applied;
			} catch (OperationCanceledException) {
				return;
			}
			if (unapply != null) {
				await unapply();
			}
		}

		#endregion
	}
}
