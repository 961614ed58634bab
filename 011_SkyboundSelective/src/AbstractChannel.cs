/*
 * Keeps the latest value delivered by a source of channel items and forwards it to subscribers.
 * OnAvailable drains each batch and keeps only its last item, then notifies subscribers only when
 * the stored value or its present/absent state has changed. Later subscribers receive the stored
 * value through Initialize, and the state is marked unsubscribed when the last one leaves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Skybound.Selective
{
	[DebuggerTypeProxy(typeof(AbstractChannel<>.DebuggerProxy))]
	public abstract class AbstractChannel<T> : AbstractPublisher<IChannelEnumerator<T>, ChannelEnumerator<T>>, IChannel<T>
	{
		/// <summary>
		/// States are tested by masking with IS_VALUE (2): 3 &amp; 2 keeps the value bit while 1
		/// and 4 clear it, so HasValue is true only in states 2 and 3.
		/// </summary>
		private const int NO_VALUE = 1;
		private const int IS_VALUE = 2;
		private const int IS_VALUE_UNSUBSCRIBED = 3;
		private const int NO_VALUE_UNSUBSCRIBED = 4;

		private T _Value;
		private int _HasValue;

		protected AbstractChannel()
		{}

		public T Value
		{
			get { return _Value; }
		}

		public bool HasValue
		{
			get { return (_HasValue & IS_VALUE) == IS_VALUE; }
		}

		/// <summary>
		/// Only the final item of a batch counts; with an empty batch insertOperation stays false
		/// and the state becomes NO_VALUE.
		/// </summary>
		protected override void OnAvailable(IChannelEnumerator<T> enumerator)
		{
			bool insertOperation = false;
			T value = default(T);

			while (enumerator.MoveNext())
				value = enumerator.GetValue(out insertOperation);

			int hasValue;

			if (!insertOperation)
				hasValue = NO_VALUE;
			else if (IsEmptyValue(value))
			{
				hasValue = NO_VALUE;
				insertOperation = false;
				value = default(T);
			}
			else
				hasValue = IS_VALUE;

			// The initial 0 and the unsubscribed states 3 and 4 never equal the computed 1 or 2,
			// so the first batch after (re)subscribing always notifies, even for an unchanged
			// value.
			if (_HasValue != hasValue || !EqualityComparer<T>.Default.Equals(this.Value, value))
			{
				_HasValue = hasValue;
				_Value = value;

				foreach (var subcriberEnumerator in EnumerateSubscribers())
					subcriberEnumerator.Yield(value, insertOperation);
			}
		}

		/// <summary>
		/// Override to treat an inserted value as absent; it is then stored and sent as default(T)
		/// with the insert flag cleared.
		/// </summary>
		protected virtual bool IsEmptyValue(T value)
		{
			return false;
		}

		protected override ChannelEnumerator<T> CreateOutputEnumerator(Action<IChannelEnumerator<T>> onAvailable,
			ICancellable cancellable)
		{
			return new ChannelEnumerator<T>(onAvailable, cancellable);
		}

		protected override void Initialize(ChannelEnumerator<T> subscriber)
		{
			subscriber.Yield(_Value, (_HasValue & IS_VALUE) == IS_VALUE);
		}

		protected override void OnLastUnsubscribed()
		{
			_HasValue = (_HasValue & IS_VALUE) == IS_VALUE
				? IS_VALUE_UNSUBSCRIBED
				: NO_VALUE_UNSUBSCRIBED;
		}

		[ExcludeFromCodeCoverage]
		internal class DebuggerProxy
		{
			private readonly AbstractChannel<T> Channel;

			public DebuggerProxy(AbstractChannel<T> channel)
			{
				this.Channel = channel;
			}

			[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
			public T[] Values
			{
				get
				{
					if (this.Channel.HasValue)
						return new [] { this.Channel._Value };
					else
						return new T[0];
				}
			}
		}
	}
}
