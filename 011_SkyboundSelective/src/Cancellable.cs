/*
 * Builds ICancellable objects whose cancellation logic runs once. Create wraps one or more
 * actions, or a function whose target is looked up only when Cancel runs. The CancelWith helpers
 * chain further cancellation after the receiver's own, and NoEffect and EmptyAction expose a
 * shared instance that does nothing.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Skybound.Selective
{
	[DebuggerStepThrough]
	public static class Cancellable
	{
		public static ICancellable NoEffect
		{
			get { return NoEffectCancellable.Instance; }
		}

		public static System.Action EmptyAction
		{
			get { return NoEffectCancellable.EmptyAction; }
		}

		public static ICancellable Create(System.Action action)
		{
			return new ActionCancellable(action);
		}

		public static ICancellable Create(params System.Action[] actions)
		{
			// Delegate.Combine returns null for an empty array, in which case the resulting object
			// does nothing on Cancel.
			return new ActionCancellable((System.Action)Delegate.Combine(actions));
		}

		public static ICancellable Create(Func<ICancellable> getCancellable)
		{
			if (getCancellable == null)
				throw new ArgumentNullException("getCancellable");

			// The target is fetched at cancel time, so it may be assigned after this object is
			// created; a null result is skipped.
			return new ActionCancellable(() => {
				ICancellable target = getCancellable();

				if (target != null)
					target.Cancel();
			});
		}

		public static ICancellable CancelWith(this ICancellable cancellable, ICancellable another)
		{
			if (cancellable == null)
				throw new ArgumentNullException("cancellable");

			if (another == null)
				throw new ArgumentNullException("another");

			// The combined delegate cancels the receiver first, then another.
			return Cancellable.Create(cancellable.Cancel, another.Cancel);
		}

		public static ICancellable CancelWith(this ICancellable cancellable, Func<ICancellable> getAnother)
		{
			if (cancellable == null)
				throw new ArgumentNullException("cancellable");

			if (getAnother == null)
				throw new ArgumentNullException("getAnother");

			return cancellable.CancelWith(Create(getAnother));
		}

		public static ICancellable CancelWithAction(this ICancellable cancellable, System.Action another)
		{
			if (cancellable == null)
				throw new ArgumentNullException("cancellable");

			return Create((System.Action)Delegate.Combine(new System.Action(cancellable.Cancel), another));
		}

		public static ICancellable CancelWithAction(this ICancellable cancellable, params System.Action[] actions)
		{
			if (cancellable == null)
				throw new ArgumentNullException("cancellable");

			return Create((System.Action)Delegate.Combine(new System.Action(cancellable.Cancel), (System.Action)Delegate.Combine(actions)));
		}

		private sealed class NoEffectCancellable : ICancellable
		{
			public static readonly NoEffectCancellable Instance = new NoEffectCancellable();
			/// <summary>
			/// Bound to the singleton's empty Cancel, so it can be invoked and combined like any
			/// other action.
			/// </summary>
			public static readonly System.Action EmptyAction = new System.Action(Instance.Cancel);

			public void Cancel()
			{ }
		}

		[DebuggerStepThrough]
		private sealed class ActionCancellable : ICancellable
		{
			private System.Action _Cancel;

			public ActionCancellable(System.Action cancel)
			{
				this._Cancel = cancel;
			}

			public void Cancel()
			{
				System.Action cancel = _Cancel;

				// Swapping the field to null before invoking means the action runs at most once,
				// even when Cancel is called repeatedly or from several threads at the same time;
				// only the caller whose exchange succeeds runs it.
				if (cancel != null && Interlocked.CompareExchange(ref _Cancel, null, cancel) == cancel)
					cancel();
			}
		}
	}
}
