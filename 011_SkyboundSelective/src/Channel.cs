#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

#endregion

namespace Skybound.Selective {

	/// <summary>
	/// Provides factory methods for creating and extension methods for manipulating
	/// values of types <see cref="IChannel&lt;T>"/>. For more information, see
	/// <see cref="IChannel&lt;T>"/>.
	/// </summary>
	public static class Channel {

		#region Creation

		/// <summary>
		/// Creates a new channel that invokes a custom subscribe function whenever the Subscribe or Bind
		/// methods are called.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the channel.</typeparam>
		/// <param name="subscribe">The function to invoke when Subscribe or Bind are called.</param>
		/// <returns>A channel that produces values.</returns>
		public static IChannel<T> Create<T> (Func<Action<IChannelEnumerator<T>>, ICancellable> subscribe) {
			// Null is rejected here, so AnonymousChannel can call its delegate without checking
			// it.
			if (subscribe == null) {
				throw new ArgumentNullException("subscribe");
			}
			return new AnonymousChannel<T>(subscribe);
		}

		/// <summary>
		/// Stepping over this wrapper in the debugger lands directly in the caller's subscribe
		/// function.
		/// </summary>
		[DebuggerStepThrough]
		private class AnonymousChannel<T>: AbstractChannel<T> {

			private readonly Func<Action<IChannelEnumerator<T>>, ICancellable> _Subscribe;

			public AnonymousChannel (Func<Action<IChannelEnumerator<T>>, ICancellable> subscribe) {
				_Subscribe = subscribe;
			}

			protected override ICancellable OnSubscribe (Action<IChannelEnumerator<T>> onAvailable) {
				return _Subscribe(onAvailable);
			}
		}

		/// <summary>
		/// Creates a new channel that uses getter, add and remove delegates to subscribe to values and changes in values.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the new channel.</typeparam>
		/// <param name="getValue">A function that gets the current value.</param>
		/// <param name="addChanged">A function that adds a handler for the value changed event.</param>
		/// <param name="removeChanged">A function that removes a handler for the value changed event.</param>
		/// <returns>A channel that subscribes to values and changes in values.</returns>
		public static IChannel<T> Create<T> (Func<T> getValue, Action<EventHandler> addChanged, Action<EventHandler> removeChanged) {
			if (getValue == null) {
				throw new ArgumentNullException("getValue");
			}
			if (addChanged == null) {
				throw new ArgumentNullException("addChanged");
			}
			if (removeChanged == null) {
				throw new ArgumentNullException("removeChanged");
			}
			return new PropertyChannel<T>(getValue, addChanged, removeChanged);
		}

		/// <summary>
		/// Adapts a getter plus changed-event add/remove delegates to a channel. A null value from
		/// the getter is yielded as "no value", not as a null value.
		/// </summary>
		private class PropertyChannel<T>: AbstractChannel<T> {

			private readonly Func<T> GetValue;
			private readonly Action<EventHandler> AddChanged;
			private readonly Action<EventHandler> RemoveChanged;

			public PropertyChannel (Func<T> getValue, Action<EventHandler> addChanged, Action<EventHandler> removeChanged) {
				GetValue = getValue;
				AddChanged = addChanged;
				RemoveChanged = removeChanged;
			}

			protected override ICancellable OnSubscribe (Action<IChannelEnumerator<T>> onAvailable) {
				// The handler is declared before the cancellation so the cancellation lambda can
				// capture it. It is still null when the cancellation is created, which is why the
				// removal below is guarded.
				EventHandler changedHandler = null;
				var cancellation = Cancellable.Create(() => {
					// If the cancellation runs before AddChanged has been reached, there is
					// nothing to remove, so RemoveChanged is skipped.
					if (changedHandler != null) {
						RemoveChanged(changedHandler);
					}
				});
				// The enumerator owns the cancellation, so a consumer cancelling through it also
				// removes the changed handler.
				var enumerator = new ChannelEnumerator<T>(onAvailable, cancellation);
				changedHandler = (s, e) => {
					var value = GetValue();
					// Nullness decides presence. A getter returning null produces an empty value,
					// so a reference-typed property can never be observed as holding null.
					enumerator.Yield(value, value != null);
				};
				// The handler is attached before the first read. A change raised between the read
				// and the attach would otherwise be lost, and the channel would keep reporting a
				// stale value until the next change.
				AddChanged(changedHandler);
				var initial = GetValue();
				// The current value is delivered synchronously during subscription, so subscribers
				// see a value before Subscribe returns.
				enumerator.Yield(initial, initial != null);
				return cancellation;
			}
		}

		/// <summary>
		/// Creates a new channel that uses generic delegates to subscribe to changes in a value.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the new channel.</typeparam>
		/// <typeparam name="TDelegate">The type of delegate used in events of the target object.</typeparam>
		/// <typeparam name="TEventArgs">The type of arguments used in events of the target object.</typeparam>
		/// <param name="getValue">A function that gets the current value.</param>
		/// <param name="delegateConversion">A function that converts an <see cref="EventHandler&lt;TEventArgs>"/> to the specified delegate type.</param>
		/// <param name="addHandler">A function that adds a handler for the value changed event.</param>
		/// <param name="removeHandler">A function that removes a handler for the value changed event.</param>
		/// <returns>A channel that subscribes to changes in a value.</returns>
		public static IChannel<T> Create<T, TDelegate, TEventArgs> (Func<T> getValue, Func<EventHandler<TEventArgs>, TDelegate> delegateConversion, Action<TDelegate> addHandler, Action<TDelegate> removeHandler)
			where TEventArgs: EventArgs {
			if (getValue == null) {
				throw new ArgumentNullException("getValue");
			}
			if (delegateConversion == null) {
				throw new ArgumentNullException("delegateConversion");
			}
			if (addHandler == null) {
				throw new ArgumentNullException("addHandler");
			}
			if (removeHandler == null) {
				throw new ArgumentNullException("removeHandler");
			}
			// Same shape as PropertyChannel, but built on Create. The output enumerator gets no
			// cancellation of its own, so only the returned cancellation detaches the handler.
			return Create<T>(onNext => {
				var outputEnumerator = new ChannelEnumerator<T>(onNext, null);
				// Handlers are wrapped through delegateConversion so events whose delegate type is
				// not EventHandler<TEventArgs> can still be attached. The same converted instance
				// is kept for removal, because removal needs the same delegate instance.
				var handler = delegateConversion((s, e) => {
					var value = getValue();
					outputEnumerator.Yield(value, value != null);
				});
				// Attaching before the initial read keeps a change that happens in between from
				// being missed, as in PropertyChannel.
				addHandler(handler);
				var initial = getValue();
				outputEnumerator.Yield(initial, initial != null);
				return Cancellable.Create(() => removeHandler(handler));
			});
		}

		/// <summary>
		/// Creates a channel that produces only the specified immutable value. The value cannot be changed.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the channel.</typeparam>
		/// <param name="value">The immutable value produced by the channel.</param>
		/// <returns>A channel that produces only the specified immutable value.</returns>
		public static IChannel<T> Invariant<T> (T value) {
			// Invariant channels are recognised by the operators below through
			// IInvariantPublisher, which lets whole subscription chains be skipped.
			return new SinglePublisher<T>(value);
		}

		/// <summary>
		/// Creates a channel that produces the value of the specified optional value,
		/// or no value if the optional value is empty.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the channel.</typeparam>
		/// <param name="optional">The optional value to convert.</param>
		/// <returns>A channel that produces the optional's value, or an empty channel.</returns>
		public static IChannel<T> ToChannel<T> (this Optional<T> optional) {
			// An empty optional maps to the shared empty channel rather than to an invariant
			// default, so operators can short-circuit on IEmptyPublisher.
			if (!optional.HasValue) {
				return Empty<T>();
			} else {
				return Invariant(optional.Value);
			}
		}

		/// <summary>
		/// Returns a channel that contains no values. The returned channel is stateless and can be safely
		/// shared between threads.
		/// </summary>
		/// <typeparam name="T">The type of values that would be produced by the returned channel.</typeparam>
		/// <returns>A channel that contains no values.</returns>
		public static IChannel<T> Empty<T> () {
			// A single cached instance per T is returned, so reference or type checks against
			// IEmptyPublisher behave the same for every caller.
			return EmptyPublisher<T>.Instance;
		}

		/// <summary>
		/// Returns a channel that only produces the value true.
		/// </summary>
		public static IChannel<bool> True {
			get {
				return _True;
			}
		}

		/// <summary>
		/// Cached so every use of True is the same invariant instance and hits the single-invariant
		/// fast paths.
		/// </summary>
		private static IChannel<bool> _True = Invariant(true);

		/// <summary>
		/// Returns a channel that only produces the value false.
		/// </summary>
		public static IChannel<bool> False {
			get {
				return _False;
			}
		}

		private static IChannel<bool> _False = Invariant(false);

		/// <summary>
		/// Returns a channel that only produces the integer value zero.
		/// </summary>
		public static IChannel<int> Zero {
			get {
				return _Zero;
			}
		}

		private static IChannel<int> _Zero = Invariant(0);

		#endregion

		#region LINQ Extensions

		/// <summary>
		/// Determines whether the specified channel is actually an <see cref="IInvariantPublisher&lt;T>"/>
		/// of one item, and if so, allows use of the <see cref="IInvariantPublisher&lt;T>.this[int]"/>
		/// indexer to obtain the value.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the channel.</typeparam>
		/// <param name="channel">The channel in question.</param>
		/// <returns>true if the channel is a single invariant publisher, false otherwise.</returns>
		private static bool IsSingleInvariantPublisher<T> (this IChannel<T> channel) {
			// Only a count of exactly one qualifies. An invariant publisher of several items takes
			// the general subscription path.
			var invariant = channel as IInvariantPublisher<T>;
			// A null channel yields false here rather than throwing.
			return invariant != null && invariant.Count == 1;
		}

		/// <summary>
		/// Maps each value in a sequence to a channel and flattens the resulting channels
		/// into one channel using a result selector function.
		/// </summary>
		/// <typeparam name="TSource">The type of elements of the source sequence.</typeparam>
		/// <typeparam name="TCollection">The type of elements of the channels selected for each element of the source sequence.</typeparam>
		/// <typeparam name="TResult">The type of elements of the final result sequence.</typeparam>
		/// <param name="source">A sequence of values to project.</param>
		/// <param name="collectionSelector">
		/// A transform function to apply to each element of the source sequence.
		/// In LINQ queries this parameter refers to the <c>from</c> chained from
		/// the previous clause.
		/// </param>
		/// <param name="resultSelector">
		/// A transform function to apply to each element of the intermediate sequence.
		/// In LINQ queries this parameter refers to the <c>select</c> clause at the
		/// end of the query expression.
		/// </param>
		/// <returns>
		/// A channel that contains values that are a result of invoking the one-to-many
		/// transformation on each element of source and then mapping each of those
		/// sequence elements and their corresponding collection element to a result
		/// element.
		/// </returns>
		public static IChannel<TResult> SelectMany<TSource, TCollection, TResult> (this IChannel<TSource> source, Func<TSource, IChannel<TCollection>> collectionSelector, Func<TSource, TCollection, TResult> resultSelector) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (collectionSelector == null) {
				throw new ArgumentNullException("collectionSelector");
			}
			if (resultSelector == null) {
				throw new ArgumentNullException("resultSelector");
			}
			// The fast paths below avoid creating subscriptions when the result can be computed up
			// front. An empty source can never yield, so the result is empty no matter what the
			// selectors do, and the selectors are never called.
			if (source is IEmptyPublisher<TSource>) {
				return Empty<TResult>();
			}
			// With a single invariant source, collectionSelector runs once, here, at composition
			// time rather than at subscribe time.
			if (source.IsSingleInvariantPublisher()) {
				var value = (source as IInvariantPublisher<TSource>)[0];
				var collectionChannel = collectionSelector(value);
				if (collectionChannel is IEmptyPublisher<TCollection>) {
					return Empty<TResult>();
				}
				// When both sides are constant, resultSelector also runs once, now, and its result
				// is frozen into an invariant. Side effects in it therefore happen at composition
				// time and never again.
				if (collectionChannel.IsSingleInvariantPublisher()) {
					var result = resultSelector(value, (collectionChannel as IInvariantPublisher<TCollection>)[0]);
					return Invariant(result);
				}
				// Only the inner channel can change, so a single subscription to it is enough for
				// each subscriber.
				return Create<TResult>(onAvailable => {
					ChannelEnumerator<TResult> buffer = null;
					return Cancellable.CancelWith(
						collectionChannel.Subscribe(collectionEnumerator => {
							// The buffer is created lazily on the first notification because it
							// needs the inner enumerator as its cancellation handle. After that
							// the same buffer is reused for every later notification.
							if (buffer == null) {
								buffer = new ChannelEnumerator<TResult>(onAvailable, collectionEnumerator);
							}
							while (collectionEnumerator.MoveNext()) {
								bool hasCollectionValue;
								var collectionValue = collectionEnumerator.GetValue(out hasCollectionValue);
								// A missing inner value is passed on as "no value" with
								// default(TResult), and resultSelector is not called for it.
								buffer.Yield(hasCollectionValue ? resultSelector(value, collectionValue) : default(TResult), hasCollectionValue);
							}
						}),
						() => buffer
					);
				});
			}
			return new SelectManyChannel<TSource, TCollection, TResult>(source, collectionSelector, resultSelector);
		}

		/// <summary>
		/// General flattening: for each source value, subscribes to the selected inner channel.
		/// Only the inner channel for the latest source value stays subscribed.
		/// </summary>
		private class SelectManyChannel<TSource, TCollection, TResult>: AbstractChannel<TResult> {

			private readonly IChannel<TSource> Source;
			private readonly Func<TSource, IChannel<TCollection>> CollectionSelector;
			private readonly Func<TSource, TCollection, TResult> ResultSelector;

			public SelectManyChannel (IChannel<TSource> source, Func<TSource, IChannel<TCollection>> collectionSelector, Func<TSource, TCollection, TResult> resultSelector) {
				Source = source;
				CollectionSelector = collectionSelector;
				ResultSelector = resultSelector;
			}

			/// <summary>
			/// buffer and collectionSubscription are per-subscriber state, because they are created
			/// inside OnSubscribe.
			/// </summary>
			protected override ICancellable OnSubscribe (Action<IChannelEnumerator<TResult>> onAvailable) {
				ChannelEnumerator<TResult> buffer = null;
				ICancellable collectionSubscription = null;
				return Cancellable.CancelWith(
					Cancellable.Create(() => {
						var cancel = collectionSubscription;
						collectionSubscription = null;
						if (cancel != null) {
							cancel.Cancel();
						}
					}),
					Source.Subscribe(sourceReader => {
						if (buffer == null) {
							buffer = new ChannelEnumerator<TResult>(onAvailable, sourceReader);
						}
						while (sourceReader.MoveNext()) {
							bool hasSourceValue;
							var sourceValue = sourceReader.GetValue(out hasSourceValue);
							// The inner subscription for the previous source value is cancelled
							// before anything is selected for the new one. Without this, an old
							// inner channel could keep yielding results paired with an outdated
							// source value.
							if (collectionSubscription != null) {
								collectionSubscription.Cancel();
							}
							// An empty source value yields "no value" downstream and leaves no
							// inner subscription open.
							if (!hasSourceValue) {
								collectionSubscription = null;
								buffer.Yield(default(TResult), false);
							} else {
								var collectionChannel = CollectionSelector(sourceValue);
								if (collectionChannel is IEmptyPublisher<TCollection>) {
									collectionSubscription = null;
									buffer.Yield(default(TResult), false);
								} else if (collectionChannel.IsSingleInvariantPublisher()) {
									collectionSubscription = null;
									var collection = (collectionChannel as IInvariantPublisher<TCollection>)[0];
									buffer.Yield(ResultSelector(sourceValue, collection), true);
								} else {
									// Subscribe may call back synchronously, so the buffer can
									// receive values before this assignment completes. sourceValue
									// is captured for each source value, so results always pair
									// with the source value that selected the inner channel.
									collectionSubscription = collectionChannel.Subscribe(collectionReader => {
										while (collectionReader.MoveNext()) {
											bool hasValue;
											TCollection collectionValue = collectionReader.GetValue(out hasValue);
											buffer.Yield(hasValue ? ResultSelector(sourceValue, collectionValue) : default(TResult), hasValue);
										}
									});
								}
							}
						}
					})
				);
			}
		}

		/// <summary>
		/// Maps each value in a sequence to a channel and flattens the resulting channels
		/// into one channel.
		/// </summary>
		/// <typeparam name="TSource">The type of elements of the source sequence.</typeparam>
		/// <typeparam name="TResult">The type of elements of the final result sequence.</typeparam>
		/// <param name="source">A sequence of values to project.</param>
		/// <param name="collectionSelector">
		/// A transform function to apply to each element of the source sequence.
		/// In LINQ queries this parameter refers to the <c>from</c> chained from
		/// the previous clause.
		/// </param>
		/// <returns>
		/// A channel that contains values that are a result of invoking the one-to-many
		/// transformation on each element of source and then mapping each of those
		/// sequence elements and their corresponding collection element to a result
		/// element.
		/// </returns>
		public static IChannel<TResult> SelectMany<TSource, TResult> (this IChannel<TSource> source, Func<TSource, IChannel<TResult>> collectionSelector) {
			// The identity result selector passes inner values through unchanged.
			return SelectMany(source, collectionSelector, (s, c) => c);
		}

		/// <summary>
		/// Projects each element of a channel into a new channel, producing a channel
		/// of values, where each value in the source is replaced with the value
		/// returned by <paramref name="resultSelector"/> and producing no value
		/// if no value is available from the source.
		/// </summary>
		/// <typeparam name="TSource">The type of the elements of source.</typeparam>
		/// <typeparam name="TResult">The type of the value returned by selector.</typeparam>
		/// <param name="source">A channel of values to project.</param>
		/// <param name="resultSelector">A transform function to apply to each element.</param>
		/// <returns>
		/// A channel whose elements are the result of resolving each source value with selector.
		/// The channel produces no value if no values are available from the source.
		/// </returns>
		public static IChannel<TResult> Select<TSource, TResult> (this IChannel<TSource> source, Func<TSource, TResult> resultSelector) {
			// Wrapping each value in an invariant lets SelectMany's single-invariant paths do the
			// work. Selecting from an invariant source is therefore evaluated once, at composition
			// time.
			return source.SelectMany(t => Invariant(t), (s, c) => resultSelector(c));
		}

		/// <summary>
		/// Produces the value returned by <paramref name="getResult"/> whenever any value
		/// is available from the source channel, or the value returned by
		/// <paramref name="getEmpty"/> when no value is available from the source.
		/// </summary>
		/// <typeparam name="T">The type of the value produced by the source channel.</typeparam>
		/// <typeparam name="TResult">The type of value produced by the return channel.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <param name="getResult">A function that returns the value to return when any value is available from the source channel.</param>
		/// <param name="getEmpty">A function that returns the value to return when no value is available from the source.</param>
		/// <returns>A channel that produces the result of <paramref name="getResult"/> when a value is available from the source, and the result of <paramref name="getEmpty"/> when no value is available from the source.</returns>
		public static IChannel<TResult> SelectAny<T, TResult> (this IChannel<T> source, Func<T, TResult> getResult, Func<TResult> getEmpty) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (getResult == null) {
				throw new ArgumentNullException("getResult");
			}
			if (getEmpty == null) {
				throw new ArgumentNullException("getEmpty");
			}
			// Unlike Select, an empty source still produces a value here: the getEmpty result,
			// computed once at composition time.
			if (source is IEmptyPublisher<T>) {
				return Invariant(getEmpty());
			}
			if (source.IsSingleInvariantPublisher()) {
				var value = (source as IInvariantPublisher<T>)[0];
				return Invariant(getResult(value));
			}
			return Create<TResult>(onAvailable => {
				ChannelEnumerator<TResult> yieldEnumerator = null;
				return source.Subscribe(sourceEnumerator => {
					if (yieldEnumerator == null) {
						yieldEnumerator = new ChannelEnumerator<TResult>(onAvailable, sourceEnumerator);
					}
					// Only the last pending value matters. Intermediate values in one notification
					// are drained and discarded, so getResult runs at most once per notification.
					T value = default(T);
					var hasValue = false;
					while (sourceEnumerator.MoveNext()) {
						value = sourceEnumerator.GetValue(out hasValue);
					}
					// The presence flag is always true, so this channel always has a value once
					// subscribed, either getResult or getEmpty. For example, a source that stops
					// producing a value makes Any report false rather than report nothing.
					yieldEnumerator.Yield(
						(hasValue) ?
							getResult(value) :
							getEmpty(),
						true
					);
				});
			});
		}

		/// <summary>
		/// Produces <see cref="Optional&lt;T>"/> values that contain the value of the source wrapped
		/// within the optional value, or empty optional values that indicate that no value is
		/// present.
		/// </summary>
		/// <typeparam name="T">The type of value in source channel.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <returns>A channel whose values are <see cref="Optional&lt;T>"/> values that contain the source or indicate no value in the source.</returns>
		public static IChannel<Optional<T>> SelectOptional<T> (this IChannel<T> source) {
			// Optional.Value is used as the method group that wraps a present value.
			return source.SelectAny(Optional.Value, () => Optional<T>.Empty);
		}

		/// <summary>
		/// Projects each element of a channel into a new channel, and then recursively applies the resulting
		/// projection function to each element of the previous elements of the new channel, flattening
		/// the result into one channel of values. The resulting channel contains the original value, as
		/// well as all subsequently produced recursive values.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the channel.</typeparam>
		/// <param name="source">A channel of values to project.</param>
		/// <param name="getNext">A projection function to apply to each element.</param>
		/// <returns>A channel whose elements are the result of recursively invoking the projection function on each element.</returns>
		public static IChannel<T> SelectRecursive<T> (this IChannel<T> source, Func<T, IChannel<T>> getNext) {
			if (getNext == null) {
				throw new ArgumentNullException("getNext");
			}
			// A null returned from getNext is treated as an empty channel, which ends the
			// recursion at that value.
			return source.SelectRecursiveImplementation(value => getNext(value) ?? Empty<T>());
		}

		private static IChannel<T> SelectRecursiveImplementation<T> (this IChannel<T> source, Func<T, IChannel<T>> getNext) {
			return source.SelectMany(value => {
				var next = getNext(value);
				// Each step checks whether the next channel has a value. If it does, recursion
				// continues from the next channel; if not, the current value is the result. For a
				// chain a -> b -> (empty), the result is b. Each level holds a live subscription,
				// so a change anywhere along the chain recomputes from that point on.
				return next.SelectOptional().SelectMany(t => t.HasValue ? next.SelectRecursiveImplementation(getNext) : Invariant(value));
			});
		}

		/// <summary>
		/// Produces values by retrieving new channels from the source and selecting the
		/// value produced by the returned channel. If a channel is returned, its
		/// selected value is produced. If no channel is returned, no value is produced.
		/// </summary>
		/// <typeparam name="T">The type of value within the collection channel to be projected.</typeparam>
		/// <typeparam name="TResult">The type of value the returned value.</typeparam>
		/// <param name="source">The source channel whose values are projected.</param>
		/// <param name="resultSelector">
		/// A transform function to apply to each element of the source.
		/// The value returned from this function is produced.
		/// If the function returns null, no value is produced for that element.
		/// </param>
		/// <returns>A channel that contains values yielded from collection channels returned from projection</returns>
		public static IChannel<TResult> SelectNonNull<T, TResult> (this IChannel<T> source, Func<T, TResult> resultSelector) {
			if (resultSelector == null) {
				throw new ArgumentNullException("resultSelector");
			}
			return source.SelectMany(t => {
				var result = resultSelector(t);
				// Nullness is tested on the boxed result, so for non-nullable value types every
				// result is produced.
				return (result != null) ? Invariant(result) : Empty<TResult>();
			});
		}

		/// <summary>
		/// Filters the results of a channel based on a predicate. This method produces a value
		/// only if it satisfies the predicate; otherwise, no values are produced.
		/// </summary>
		/// <typeparam name="T">The type of the value produced by the channel.</typeparam>
		/// <param name="channel">The channel to filter.</param>
		/// <param name="variantPredicate">A function that tests each value for a condition.</param>
		/// <returns>
		/// A channel that contains values from the input invariant that satisfy the condition.
		/// If a value is produced by the source channel and the <paramref name="variantPredicate"/>
		/// evaluates a channel over that value, the result of that channel determines whether the
		/// value will be produced by this channel. If <paramref name="variantPredicate"/> evaluates
		/// <see cref="True"/>, the value will be produced; otherwise, no value will be produced.
		/// </returns>
		public static IChannel<T> Where<T> (this IChannel<T> channel, Func<T, IChannel<bool>> variantPredicate) {
			if (variantPredicate == null) {
				throw new ArgumentNullException("variantPredicate");
			}
			// The predicate channel stays subscribed for as long as its source value is current. A
			// change in the predicate alone adds or removes the value without the source producing
			// again.
			return channel.SelectMany(t => variantPredicate(t).SelectMany(v => v ? Invariant(t) : Empty<T>()));
		}

		/// <summary>
		/// Filters the results of a channel based on a predicate. This method produces a result
		/// only if it satisfies the predicate; otherwise, no value results.
		/// </summary>
		/// <typeparam name="T">The type of the value produced by the channel.</typeparam>
		/// <param name="channel">The channel to filter.</param>
		/// <param name="predicate">A function that tests each value for a condition.</param>
		/// <returns>A channel that contains the input values that satisfy the condition.</returns>
		public static IChannel<T> Where<T> (this IChannel<T> channel, Func<T, bool> predicate) {
			if (predicate == null) {
				throw new ArgumentNullException("predicate");
			}
			// Each value is wrapped as an invariant or empty channel, which SelectManyChannel
			// resolves without a subscription.
			return channel.SelectMany(t => predicate(t) ? Invariant(t) : Empty<T>());
		}

		/// <summary>
		/// Filters the results of a channel based on a predicate, and if the predicate is false,
		/// produces a value from the specified channel.
		/// </summary>
		/// <typeparam name="T">The type of the value produced by the channel.</typeparam>
		/// <param name="channel">The channel to filter.</param>
		/// <param name="variantPredicate">A function that tests each value for a condition.</param>
		/// <param name="otherwise">
		/// A function to apply to each element whose value does not pass the test.
		/// The channel produced by this function is chained into the returned result.
		/// </param>
		/// <returns>
		/// A channel that contains values from the input invariant that satisfy the condition
		/// or the value of the channel returned from the <paramref name="otherwise"/> function. If
		/// a value is produced by the source channel and the <paramref name="variantPredicate"/>
		/// evaluates a channel over that value, the result of that channel determines whether the
		/// <paramref name="otherwise"/> function will be called. If
		/// <paramref name="variantPredicate"/> evaluates <see cref="True"/>, the value will be
		/// produced; otherwise, the channel returned from <paramref name="otherwise"/> is
		/// evaluated instead.
		/// </returns>
		public static IChannel<T> Where<T> (this IChannel<T> channel, Func<T, IChannel<bool>> variantPredicate, Func<T, IChannel<T>> otherwise) {
			if (variantPredicate == null) {
				throw new ArgumentNullException("variantPredicate");
			}
			if (otherwise == null) {
				throw new ArgumentNullException("otherwise");
			}
			// When the predicate becomes false, the channel returned by otherwise is followed live
			// until the source or the predicate changes.
			return channel.SelectMany(t => variantPredicate(t).SelectMany(v => v ? Invariant(t) : otherwise(t)));
		}

		/// <summary>
		/// Applies a specified function to the corresponding elements of two channels,
		/// producing a channel of the results.
		/// </summary>
		/// <typeparam name="TFirst">The type of the elements of the first input sequence.</typeparam>
		/// <typeparam name="TSecond">The type of the elements of the second input sequence.</typeparam>
		/// <typeparam name="TResult">The type of the elements of the result sequence.</typeparam>
		/// <param name="first">The first channel to merge.</param>
		/// <param name="second">The second channel to merge.</param>
		/// <param name="resultSelector">A function that specifies how to merge the elements from the two channels.</param>
		/// <returns>A channel that contains merged elements of two input channels.</returns>
		public static IChannel<TResult> Zip<TFirst, TSecond, TResult> (this IChannel<TFirst> first, IChannel<TSecond> second, Func<TFirst, TSecond, TResult> resultSelector) {
			if (second == null) {
				throw new ArgumentNullException("second");
			}
			if (resultSelector == null) {
				throw new ArgumentNullException("resultSelector");
			}
			// Both inputs are subscribed synchronously. outputEnumerator stays null until both
			// subscriptions exist, so the notifications that arrive during subscription only
			// update the cached values, and one combined value is yielded at the end.
			return Create<TResult>(onAvailable => {
				TFirst firstValue = default(TFirst);
				var firstHasValue = false;
				TSecond secondValue = default(TSecond);
				var secondHasValue = false;
				var firstCancelled = false;
				var secondCancelled = false;
				ChannelEnumerator<TResult> outputEnumerator = null;
				IChannelEnumerator<TFirst> firstEnumerator = null;
				IChannelEnumerator<TSecond> secondEnumerator = null;
				// If the first input cancels itself during its initial callback, the flag records
				// it, so the second input is never subscribed.
				var firstSubscription = Cancellable.CancelWithAction(first.Subscribe(enumerator => {
					firstEnumerator = enumerator;
					// Each callback drains both enumerators, because either input's notification
					// may be the only trigger for the other input's pending values to be read.
					if (firstEnumerator != null) {
						while (firstEnumerator.MoveNext()) {
							firstValue = firstEnumerator.GetValue(out firstHasValue);
						}
					}
					if (secondEnumerator != null) {
						while (secondEnumerator.MoveNext()) {
							secondValue = secondEnumerator.GetValue(out secondHasValue);
						}
					}
					if (outputEnumerator != null) {
						// A result is produced only while both sides have a value. Otherwise "no
						// value" is yielded and resultSelector is not called.
						outputEnumerator.Yield(((firstHasValue && secondHasValue) ? resultSelector(firstValue, secondValue) : default(TResult)), firstHasValue && secondHasValue);
					}
				}), () => firstCancelled = true);
				if (firstCancelled) {
					return Cancellable.NoEffect;
				}
				var secondSubscription = Cancellable.CancelWithAction(second.Subscribe(enumerator => {
					secondEnumerator = enumerator;
					if (firstEnumerator != null) {
						while (firstEnumerator.MoveNext()) {
							firstValue = firstEnumerator.GetValue(out firstHasValue);
						}
					}
					if (secondEnumerator != null) {
						while (secondEnumerator.MoveNext()) {
							secondValue = secondEnumerator.GetValue(out secondHasValue);
						}
					}
					if (outputEnumerator != null) {
						outputEnumerator.Yield(((firstHasValue && secondHasValue) ? resultSelector(firstValue, secondValue) : default(TResult)), firstHasValue && secondHasValue);
					}
				}), () => secondCancelled = true);
				// The first input may have cancelled during the second input's subscription. In
				// that case the second subscription is torn down too, so nothing stays subscribed.
				if (firstCancelled) {
					secondSubscription.Cancel();
				}
				if (firstCancelled || secondCancelled) {
					return Cancellable.NoEffect;
				}
				// The output enumerator doubles as the returned cancellation, and cancelling it
				// cancels both input subscriptions.
				outputEnumerator = new ChannelEnumerator<TResult>(onAvailable, Cancellable.CancelWith(firstSubscription, secondSubscription));
				// This is the single initial combined value, produced after both inputs have
				// delivered their synchronous values.
				outputEnumerator.Yield(((firstHasValue && secondHasValue) ? resultSelector(firstValue, secondValue) : default(TResult)), firstHasValue && secondHasValue);
				return outputEnumerator;
			});
		}

		/// <summary>
		/// Produces true if any values are produced from the source and all
		/// values for which the value of a channel selector produces true. Any value
		/// produced by the source that evaluates a predicate channel that produces false
		/// will cause any to produce false.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the source channel.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <param name="variantPredicate">A channel selector to use to evaluate whether all values produced by the source pass a predicate.</param>
		/// <returns>
		/// A channel that produces true if any value is produced by the source and all values for which
		/// the predicate channel is true, and false if all values for which the predicate channel is
		/// false or when no values are produced from the source.
		/// </returns>
		public static IChannel<bool> Any<T> (this IChannel<T> source, Func<T, IChannel<bool>> variantPredicate) {
			if (variantPredicate == null) {
				throw new ArgumentNullException("variantPredicate");
			}
			// An empty source maps to False through SelectOptional, so this Any reports false
			// rather than no value when the source is empty.
			return source.SelectOptional().SelectMany(t => t.HasValue ? variantPredicate(t.Value) : False);
		}

		/// <summary>
		/// Produces true if any values are produced from the source and all values pass a predicate.
		/// Any value produced by the source that fails the predicate will cause any to
		/// produce false.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the source channel.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <param name="predicate">A predicate to use to evaluate whether all values produced by the source pass.</param>
		/// <returns>A channel that produces true if any value is produced by the source and all values pass, and false if all values fail or when no values are produced from the source.</returns>
		public static IChannel<bool> Any<T> (this IChannel<T> source, Func<T, bool> predicate) {
			if (predicate == null) {
				throw new ArgumentNullException("predicate");
			}
			// SelectAny always produces a value, so the result is false, never absent, when the
			// source has no value.
			return source.SelectAny(t => predicate(t), () => false);
		}

		/// <summary>
		/// Produces true if any values are produced from the source.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the source channel.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <returns>A channel that produces true if any value is produced by the source, and false when no values are produced from the source.</returns>
		public static IChannel<bool> Any<T> (this IChannel<T> source) {
			return source.SelectAny(t => true, () => false);
		}

		/// <summary>
		/// Produces true when only when no values are produced from the source,
		/// and false when any value is produced from the source.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the source channel.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <returns>Produces true when only when no values are produced from the source, and false when any value is produced from the source.</returns>
		public static IChannel<bool> IsEmpty<T> (this IChannel<T> source) {
			return source.SelectAny(t => false, () => true);
		}

		/// <summary>
		/// Returns a channel that contains a single, default value of type T if the source contains
		/// no values, otherwise the values from the source.
		/// </summary>
		/// <typeparam name="T">The type of the elements of source.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <returns>A channel that contains the values from the input, or the default value of type T if the input channel does not contain any values.</returns>
		public static IChannel<T> DefaultIfEmpty<T> (this IChannel<T> source) {
			// This always produces a value. An empty source becomes default(T), which for
			// reference types is null.
			return source.SelectAny(t => t, () => default(T));
		}

		/// <summary>
		/// Returns a channel that contains a single value, the value of another channel,
		/// if the source contains no values, otherwise the values from the source.
		/// </summary>
		/// <typeparam name="T">The type of the elements of source.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <param name="instead">The alternative channel to use if the source channel produces no values.</param>
		/// <returns>A channel that contains the values from the input, or the values of the channel specified in <paramref name="instead"/> if the input channel does not contain any values.</returns>
		public static IChannel<T> DefaultIfEmpty<T> (this IChannel<T> source, IChannel<T> instead) {
			if (instead == null) {
				throw new ArgumentNullException("instead");
			}
			// The instead channel is subscribed only while the source has no value, and is dropped
			// once the source produces one.
			return source.SelectOptional().SelectMany(opt => opt.HasValue ? Invariant(opt.Value) : instead);
		}

		#endregion

		#region Non-LINQ Extensions

		/// <summary>
		/// Subscribes to the source channel and invokes the specified action with the most
		/// recent value whenever values become available.
		/// </summary>
		/// <typeparam name="T">The type of the elements of source.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <param name="onNext">
		/// The action to call with an <see cref="Optional&lt;T>"/> that contains the most recent value,
		/// or that is empty when no value is produced.
		/// </param>
		/// <returns>A cancellation that unsubscribes from the source channel.</returns>
		public static ICancellable SubscribeLatest<T> (this IChannel<T> source, Action<Optional<T>> onNext) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (onNext == null) {
				throw new ArgumentNullException("onNext");
			}
			// Constant channels are answered synchronously with no subscription, so the returned
			// cancellation does nothing.
			if (source is IEmptyPublisher<T>) {
				onNext(Optional<T>.Empty);
				return Cancellable.NoEffect;
			}
			if (source.IsSingleInvariantPublisher()) {
				onNext(Optional.Value((source as IInvariantPublisher<T>)[0]));
				return Cancellable.NoEffect;
			}
			return source.Subscribe(enumerator => {
				bool hasValue;
				// Each notification is collapsed to its latest value, so onNext sees at most one
				// call per notification, possibly an empty optional.
				var value = enumerator.GetLatest(out hasValue);
				onNext(new Optional<T>(value, hasValue));
			});
		}

		/// <summary>
		/// Returns a task that completes with the first value the channel produces; the subscription
		/// ends once the value has arrived.
		/// </summary>
		/// <typeparam name="T">The type of the elements of source.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <returns>A task whose result is the channel's first value.</returns>
		public static Task<T> ValueTask<T> (this IChannel<T> source) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			var completion = new TaskCompletionSource<T>();
			ICancellable subscription = null;
			subscription = source.Subscribe(enumerator => {
				bool hasValue;
				var value = enumerator.GetLatest(out hasValue);
				if (hasValue && completion.TrySetResult(value) && subscription != null) {
					subscription.Cancel();
				}
			});
			// A value that arrived during Subscribe completed the task before the handle existed.
			if (completion.Task.IsCompleted) {
				subscription.Cancel();
			}
			return completion.Task;
		}

		/// <summary>
		/// Subscribes to the source channel with an action function that occurs before
		/// the channel returned from this function produces its value.
		/// </summary>
		/// <typeparam name="T">The type of the elements of source.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <param name="action">The action to call to handle events from the source channel.</param>
		/// <returns>A channel that produces the same values as <paramref name="source"/>.</returns>
		/// <remarks>
		/// This function subscribes to the source channel and interprets the result as an
		/// observer of that channel. When the source channel produces a value, this
		/// function calls <paramref name="action"/> which applies some action to a local
		/// value that enables the chained channel to access it. The implementation calls
		/// <paramref name="action"/> before it produces its own value so that this local
		/// value is updated before it is acted on by other channels chained onto this
		/// function.
		/// </remarks>
		public static IChannel<T> Do<T> (this IChannel<T> source, Action<IChannelEnumerator<T>> action) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (action == null) {
				throw new ArgumentNullException("action");
			}
			return Create<T>(onAvailable => {
				ChannelEnumerator<T> actionEnumerator = null;
				ChannelEnumerator<T> passEnumerator = null;
				return source.Subscribe(sourceEnumerator => {
					if (actionEnumerator == null) {
						// Two enumerators share the source enumerator as their cancellation
						// handle: one feeds the side action, the other feeds downstream.
						actionEnumerator = new ChannelEnumerator<T>(action, sourceEnumerator);
					}
					if (passEnumerator == null) {
						passEnumerator = new ChannelEnumerator<T>(onAvailable, sourceEnumerator);
					}
					bool hasValue;
					var value = sourceEnumerator.GetLatest(out hasValue);
					// The side action is yielded before the downstream value. Consumers like
					// CoalesceWhere rely on this to update their captured state before anything
					// downstream reads it.
					actionEnumerator.Yield(value, hasValue);
					passEnumerator.Yield(value, hasValue);
				});
			});
		}

		#region Boolean Extensions

		/// <summary>
		/// Converse negates the values of a channel of boolean values.
		/// </summary>
		/// <param name="source">The source channel.</param>
		/// <returns>A channel that contains the negative values of the source channel.</returns>
		public static IChannel<bool> Not (this IChannel<bool> source) {
			return source.Select(b => !b);
		}

		/// <summary>
		/// Produces the logic and of two channels.
		/// </summary>
		/// <param name="source">The source channel.</param>
		/// <param name="andAlso">The channel to be added.</param>
		/// <returns>A channel that represents the logical and of the values of the two source channels.</returns>
		public static IChannel<bool> AndAlso (this IChannel<bool> source, IChannel<bool> andAlso) {
			if (andAlso == null) {
				throw new ArgumentNullException("andAlso");
			}
			// The non-short-circuiting & is used, but Zip has already required both values to be
			// present.
			return source.Zip(andAlso, (a, b) => a & b);
		}

		/// <summary>
		/// Produces the logical or of two channels.
		/// </summary>
		/// <param name="source">The source channel.</param>
		/// <param name="orElse">The channel to be added.</param>
		/// <returns>A channel that represents the logical or of the values of the two source channels.</returns>
		public static IChannel<bool> OrElse (this IChannel<bool> source, IChannel<bool> orElse) {
			if (orElse == null) {
				throw new ArgumentNullException("orElse");
			}
			return source.Zip(orElse, (a, b) => a | b);
		}

		/// <summary>
		/// Determines whether the output of the function is equal to the specified value.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the channel.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <param name="value">The value to compare to.</param>
		/// <param name="comparer">
		/// An <see cref="IEqualityComparer&lt;T>"/> to use to compare the element to
		/// determine whether it is equal to the specified value. If null, uses the default
		/// equality comparer for the type produced by the channel.
		/// </param>
		/// <returns>
		/// A channel that produces true when the values produced by the source channel are equal
		/// to the specified value, and false otherwise or when no value is produced from the
		/// source channel.
		/// </returns>
		public static IChannel<bool> EqualTo<T> (this IChannel<T> source, T value, IEqualityComparer<T> comparer = null) {
			// Absence compares as not equal, so the result is false.
			return source.SelectAny(v => (comparer ?? EqualityComparer<T>.Default).Equals(v, value), () => false);
		}

		/// <summary>
		/// Determines whether the output of the function is not equal to the specified value.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the channel.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <param name="value">The value to compare to.</param>
		/// <param name="comparer">
		/// An <see cref="IEqualityComparer&lt;T>"/> to use to compare the element to
		/// determine whether it is equal to the specified value. If null, uses the default
		/// equality comparer for the type produced by the channel.
		/// </param>
		/// <returns>
		/// A channel that produces true when the values produced by the source channel not are equal
		/// to the specified value or when no value is produced from the source channel, and
		/// false otherwise.
		/// </returns>
		public static IChannel<bool> NotEqualTo<T> (this IChannel<T> source, T value, IEqualityComparer<T> comparer = null) {
			// Absence counts as not equal, so the result is true.
			return source.SelectAny(v => !(comparer ?? EqualityComparer<T>.Default).Equals(v, value), () => true);
		}

		#endregion

		#region Coalesce Extensions

		/// <summary>
		/// Coalesces values from a channel while a condition is false, until the
		/// first channel that produces a relevant value and the condition is true.
		/// </summary>
		/// <typeparam name="T">The type of value produced by the channel.</typeparam>
		/// <param name="source">The source channel, whose most recent values are coalesced when the predicate is false.</param>
		/// <param name="coalesceWhenTrue">The source channel that signals when the value of <paramref name="source"/> is to be read.</param>
		/// <returns>
		/// A channel that produces the value of <paramref name="source"/> when
		/// <paramref name="coalesceWhenTrue"/> produces true; otherwise when
		/// <paramref name="coalesceWhenTrue"/> produces <see cref="False"/>, the
		/// value is stored for later retrieval when <paramref name="coalesceWhenTrue"/>
		/// is true.
		/// </returns>
		/// <remarks>
		/// The returned channel represents the most recent value of <paramref name="source"/>, available
		/// when <paramref name="coalesceWhenTrue"/> produces true. If <paramref name="source"/> changes
		/// while <paramref name="coalesceWhenTrue"/> produces <see cref="False"/>, the most recent value is saved
		/// and immediately made available when <paramref name="coalesceWhenTrue"/> produces true.
		/// If <paramref name="source"/> changes while <paramref name="coalesceWhenTrue"/> produces true, the
		/// updated version of <paramref name="source"/> is produced immediately and the most
		/// recently saved value is replaced.
		/// </remarks>
		public static IChannel<T> CoalesceWhere<T> (this IChannel<T> source, IChannel<bool> coalesceWhenTrue) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (coalesceWhenTrue == null) {
				throw new ArgumentNullException("coalesceWhenTrue");
			}
			// current and hasValue are captured once for each CoalesceWhere call, so every
			// subscriber of the returned channel shares them.
			T current = default(T);
			var hasValue = false;
			// While the condition is true, the source is followed live and each latest value is
			// stored as it is produced downstream. While the condition is false, the stored value
			// is produced as a constant, or nothing if none was ever seen.
			return coalesceWhenTrue.SelectMany(coalesce => coalesce ? source.Do(sourceEnumerator => current = sourceEnumerator.GetLatest(out hasValue)) : (hasValue ? Invariant(current) : Empty<T>()));
		}

		#endregion

		#region Apply Extensions

		/// <summary>
		/// Applies the specified patch whenever the source produces a value and returns the cancellation action to revert the changes.
		/// </summary>
		/// <typeparam name="T">The type of the sink data object.</typeparam>
		/// <param name="source">The source channel whose values are available to the specified <paramref name="apply"/> action.</param>
		/// <param name="apply">The action to apply whenever the source value changes.</param>
		/// <param name="unapply">The action to unapply whenever the source value changes or is cancelled.</param>
		/// <returns>An action that unapplies patches applied by the function.</returns>
		public static Action ApplyPatch<T> (this IChannel<T> source, Action<T> apply, Action<T> unapply) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (apply == null) {
				throw new ArgumentNullException("apply");
			}
			if (unapply == null) {
				throw new ArgumentNullException("unapply");
			}
			// An empty channel never applies, so there is nothing to revert.
			if (source is IEmptyPublisher<T>) {
				return Cancellable.EmptyAction;
			}
			if (source.IsSingleInvariantPublisher()) {
				// A constant value is applied once, immediately. The returned action unapplies
				// that same value.
				apply((source as IInvariantPublisher<T>)[0]);
				return () => unapply((source as IInvariantPublisher<T>)[0]);
			}
			// These track the one value currently applied, so every apply is paired with exactly
			// one unapply.
			T currentValue = default(T);
			bool hasCurrentValue = false;
			return (
				new Action(source.Subscribe(enumerator => {
					bool hasValue;
					var value = enumerator.GetLatest(out hasValue);
					// The previous value is unapplied before the new one is applied, so two
					// patches are never active at the same time. hasCurrentValue is cleared first
					// so that a throwing unapply is not repeated on cancel.
					if (hasCurrentValue) {
						hasCurrentValue = false;
						unapply(currentValue);
					}
					if (hasValue) {
						hasCurrentValue = true;
						apply(currentValue = value);
					}
				}).Cancel)
				+
				(() => {
					if (hasCurrentValue) {
						unapply(currentValue);
					}
				})
			);
		}

		/// <summary>
		/// Applies the non-null values from the source channel
		/// and either applies the specified actions when the source changes,
		/// or calls the returned cancellation action.
		/// </summary>
		/// <param name="source">The source channel whose values are available to the specified <paramref name="apply"/> actions.</param>
		/// <param name="apply">The function to apply whenever the source value changes, the result of which is applied when the source changes.</param>
		public static Action ApplyPatch<T> (this IChannel<T> source, Func<T, Action> apply) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			if (apply == null) {
				throw new ArgumentNullException("apply");
			}
			if (source is IEmptyPublisher<T>) {
				return Cancellable.EmptyAction;
			}
			if (source.IsSingleInvariantPublisher()) {
				// A null patch from apply is replaced with a no-op action, so callers can always
				// invoke the result.
				return apply((source as IInvariantPublisher<T>)[0]) ?? Cancellable.EmptyAction;
			}
			Action unapply = null;
			// This flag covers an apply that runs after cancellation, for example one raised
			// re-entrantly during the revert. Its patch is undone immediately instead of staying
			// active.
			bool cancelled = false;
			return (
				new Action(source.Subscribe(enumerator => {
					bool hasValue;
					var value = enumerator.GetLatest(out hasValue);
					// The field is cleared before the old revert action runs, so a re-entrant
					// notification cannot run it a second time.
					var previousCancellation = unapply;
					unapply = null;
					if (previousCancellation != null) {
						previousCancellation();
					}
					if (hasValue) {
						unapply = apply(value);
						if (cancelled && unapply != null) {
							var cancel = unapply;
							unapply = null;
							cancel();
						}
					}
				}).Cancel)
				+
				(() => {
					cancelled = true;
					var cancel = unapply;
					unapply = null;
					if (cancel != null) {
						cancel();
					}
				})
			);
		}

		/// <summary>
		/// Applies actions when the source channel produces true, and
		/// unapplies those actions when the source channel produces
		/// false or under cancellation.
		/// </summary>
		/// <param name="source">The source channel.</param>
		/// <param name="apply">The action to apply whenever the source value is true.</param>
		/// <param name="unapply">The action to unapply whenever the source value is false.</param>
		/// <returns>A cancellation function that unapplies any active patches and unsubscribes from the source channel.</returns>
		public static Action ApplyPatchWhenTrue (this IChannel<bool> source, Action apply, Action unapply) {
			if (apply == null) {
				throw new ArgumentNullException("apply");
			}
			if (unapply == null) {
				throw new ArgumentNullException("unapply");
			}
			return source.ApplyPatch(
				b => {
					// Only true values are applied or unapplied. A false value is applied as a
					// no-op, so a change from true to false unapplies the true patch and applies
					// nothing.
					if (b) {
						apply();
					}
				},
				b => {
					if (b) {
						unapply();
					}
				}
			);
		}

		/// <summary>
		/// Applies actions when the source channel is true, and
		/// unapplies those actions when the source channel is
		/// false or under cancellation.
		/// </summary>
		/// <param name="source">The source channel.</param>
		/// <param name="apply">The action to apply whenever the source value is true.</param>
		/// <returns>A cancellation function that unapplies any active patches and unsubscribes from the source channel.</returns>
		public static Action ApplyPatchWhenTrue (this IChannel<bool> source, Func<Action> apply) {
			if (apply == null) {
				throw new ArgumentNullException("apply");
			}
			// A false value returns a null patch, which the general overload treats as nothing to
			// revert.
			return source.ApplyPatch(b => b ? apply() : null);
		}

		#endregion

		#endregion

		#region Conversions

		/// <summary>
		/// Attempts to retreive the most recent value produced by the specified channel.
		/// </summary>
		/// <typeparam name="T">The type of the value produced by the channel.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <param name="value">The value produced by the channel if a value was returned.</param>
		/// <returns>true if the channel produced a value; otherwise, false.</returns>
		public static bool TryGetValue<T> (this IChannel<T> source, out T value) {
			if (source == null) {
				throw new ArgumentNullException("source");
			}
			var channel = source as AbstractChannel<T>;
			if (channel != null) {
				// A subscribed channel already caches its latest value, and a ValueChannel always
				// holds one, so either can be read without subscribing.
				if (channel.IsSubscribed || channel is ValueChannel<T>) {
					value = channel.Value;
					return channel.HasValue;
				}
			}
			T result = default(T);
			var hasValue = false;
			// A temporary subscription reads the value. This only works for channels that deliver
			// synchronously during Subscribe; otherwise the result is "no value".
			source.Subscribe(reader => {
				// All pending values are drained so that the latest one wins.
				while (reader.MoveNext()) {
					result = reader.GetValue(out hasValue);
				}
			}).Cancel();
			value = result;
			return hasValue;
		}

		/// <summary>
		/// Attempts to retreive the most recent value produced by the specified channel.
		/// </summary>
		/// <typeparam name="T">The type of the value produced by the channel.</typeparam>
		/// <param name="source">The source channel.</param>
		/// <returns>
		/// The value produced by the channel if a value was returned,
		/// or the default value of the type of <paramref name="source"/> if no value was returned.
		/// </returns>
		/// <remarks>
		/// If a channel produced a value but the most recent value was null, it is not possible
		/// to distinguish no channel from a channel with a null value using only the result
		/// of this function. Use the out parameter version or <see cref="TryGetValue&lt;T>"/>
		/// to get the most recent value and a boolean indicating whether a value was returned.
		/// </remarks>
		public static T GetValueOrDefault<T> (this IChannel<T> source) {
			T value;
			if (!TryGetValue(source, out value)) {
				return default(T);
			}
			return value;
		}

		/// <summary>
		/// Returns the value in the enumerator, or the default value of the type of the
		/// enumerator when no value is produced by the enumerator.
		/// </summary>
		/// <typeparam name="T">The type of the value produced by the channel.</typeparam>
		/// <param name="enumerator">The enumerator returned by a channel's <see cref="IChannel&lt;T>.Subscribe"/> method.</param>
		/// <returns>The value in the enumerator, or the default value of the type of the enumerator when no value was produced by the enumerator.</returns>
		public static T GetValueOrDefault<T> (this IChannelEnumerator<T> enumerator) {
			if (enumerator == null) {
				throw new ArgumentNullException("enumerator");
			}
			bool hasValue;
			// The presence flag is discarded, so an absent value and a default value look the same
			// to the caller.
			return enumerator.GetValue(out hasValue);
		}

		/// <summary>
		/// Returns the value in the enumerator and specifies whether it had a value.
		/// </summary>
		/// <typeparam name="T">The type of the value produced by the channel.</typeparam>
		/// <param name="enumerator">The enumerator returned by a channel's <see cref="IChannel&lt;T>.Subscribe"/> method.</param>
		/// <returns>A new Optional value that wraps the value in the enumerator and whether it was produced by the enumerator.</returns>
		public static Optional<T> GetOptional<T> (this IChannelEnumerator<T> enumerator) {
			if (enumerator == null) {
				throw new ArgumentNullException("enumerator");
			}
			bool hasValue;
			return new Optional<T>(enumerator.GetValue(out hasValue), hasValue);
		}

		/// <summary>
		/// Returns the latest value produced by the enumerator. This resets the enumerator
		/// until the next value becomes available.
		/// </summary>
		/// <typeparam name="T">The type of the value produced by the channel.</typeparam>
		/// <param name="enumerator">The enumerator returned by a channel's <see cref="IChannel&lt;T>.Subscribe"/> method.</param>
		/// <param name="hasValue">When this method returns, indicates whether the channel has a value.</param>
		/// <returns>The most recent value produced by the enumerator.</returns>
		public static T GetLatest<T> (this IChannelEnumerator<T> enumerator, out bool hasValue) {
			if (enumerator == null) {
				throw new ArgumentNullException("enumerator");
			}
			T value = default(T);
			hasValue = false;
			// Draining to the end consumes every pending value. A later MoveNext returns false
			// until a new value is yielded, and a drain that finds nothing reports no value.
			while (enumerator.MoveNext()) {
				value = enumerator.GetValue(out hasValue);
			}
			return value;
		}

		#endregion
	}
}
