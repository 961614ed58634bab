using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Selective
{
  /// <summary>
  /// Represents a stateful enumerator of items pending publication to a channel.
  /// </summary>
  public sealed class ChannelEnumerator<T> : IChannelEnumerator<T>
  {
    /// <summary>Initializes a new instance of the <see cref="ChannelEnumerator`1"/>
    /// class with the specified publish action and linked cancellable.</summary>
    /// <param name="linkedCancellable">An instance of the
    ///   <see cref="ICancellable"/>
    ///   type, used to track a subscription to a hot channel.</param>
    /// <exception cref="System.ArgumentNullException">An argument is null.</exception>
    public ChannelEnumerator(Action<IChannelEnumerator<T>> onAvailable, ICancellable linkedCancellable)
    {
      if (onAvailable == null) throw new ArgumentNullException(nameof(onAvailable));

      this.OnAvailable = onAvailable;
      this.LinkedCancellable = linkedCancellable;
    }

    /// <summary>
    /// OnAvailable becomes null once Cancel runs, and every publishing path checks it first, so a
    /// cancelled enumerator ignores further Yield and Resume calls.
    /// </summary>
    private Action<IChannelEnumerator<T>> OnAvailable;
    private ICancellable LinkedCancellable;

    private T Pending;
    private T Current;
    private T Previous;

    /// <summary>
    /// Flags packs the suspend state and the slot states into one int; the FLAG_ constants below
    /// are its bits.
    /// </summary>
    private int Flags;

    private const int FLAG_SUSPENDED             = 0x01;
    /// <summary>
    /// FLAG_IS_PENDING_EMPTY and FLAG_IS_CURRENT_EMPTY mean "holds an empty value"; they matter
    /// only while the matching HAS flag is set.
    /// </summary>
    private const int FLAG_IS_PENDING_EMPTY      = 0x02;
    private const int FLAG_HAS_PENDING           = 0x04;
    private const int FLAG_IS_CURRENT_EMPTY      = 0x08;
    private const int FLAG_HAS_CURRENT           = 0x10;
    private const int FLAG_HAS_PREVIOUS          = 0x20;
    /// <summary>
    /// Set by MoveNext so the publish loop can tell whether the handler consumed anything; if the
    /// handler never calls MoveNext, the loop stops rather than spinning.
    /// </summary>
    private const int FLAG_MOVE_NEXT_CALLED      = 0x40;
    /// <summary>
    /// Marks that the revision MoveNext already reported the removal of Previous and is now
    /// positioned on the insertion of Current.
    /// </summary>
    private const int FLAG_MOVE_NEXT_REVISION_CALLED = 0x80;
    /// <summary>
    /// Set by Yield while it runs the publish loop, so reentrant Yield calls only store.
    /// </summary>
    private const int FLAG_PUBLISHING            = 0x100;

    /// <summary>Makes an attempt to suspend the enumerator, which prevents the publisher from yielding until
    /// the enumerator is later resumed.</summary>
    /// <returns>true if the operation was successful; otherwise false.</returns>
    /// <remarks>
    /// Because the consumer may need additional time to process the publisher's event and to
    /// prepare for receiving more events, the consumer may call this method as part of the publisher's
    /// event handler procedure to suspend the publisher from yielding any more items until
    /// <see cref="Resume"/> is later called.
    /// <para>This method is usually only suitable to be called as part of the publisher's event handler
    /// procedure.</para>
    /// </remarks>
    public bool Suspend()
    {
      // A second Suspend returns false and does not nest, so one Resume always undoes any number
      // of Suspend calls.
      if ((Flags & FLAG_SUSPENDED) == 0)
      {
        Flags |= FLAG_SUSPENDED;
        return true;
      }

      return false;
    }

    /// <summary>Makes an attempt to resume the enumerator, which resumes publishing any pending items
    /// to the publisher's event handler procedure.</summary>
    /// <remarks>
    /// Because the consumer may need additional time to process the publisher's event and to
    /// prepare for receiving more events, the consumer may suspend the publisher from yielding more items
    /// until an indefinite amount of time has passed, at which point the consumer may resume the
    /// publisher and receive the pending items.
    /// <para>This method is usually only suitable to be called outside of the publisher's event handler
    /// procedure.</para>
    /// </remarks>
    public bool Resume()
    {
      if ((Flags & FLAG_SUSPENDED) != 0 && OnAvailable != null)
      {
        // The handler runs only while something is pending; with nothing pending, Resume just
        // clears the flag.
        if ((Flags & FLAG_HAS_PENDING) != 0)
        {
          // Delivery repeats while the handler keeps calling MoveNext and new items keep arriving
          // during the handler. The suspended flag stays set for the whole loop, so a reentrant
          // Yield only replaces Pending.
          do
          {
            Flags &= ~FLAG_MOVE_NEXT_CALLED;
            OnAvailable(this);
          }
          while ((Flags & FLAG_MOVE_NEXT_CALLED) != 0 && (Flags & FLAG_HAS_PENDING) != 0);
        }

        Flags &= ~FLAG_SUSPENDED;
        return true;
      }

      return false;
    }

    /// <summary>Sets a new value as the item pending publication.</summary>
    /// <param name="value">The value to be published.</param>
    /// <param name="hasValue">true if the value is non-empty; otherwise false.</param>
    /// <remarks>
    /// This method may publish synchronously prior to returning. 
    /// If the enumerator is currently suspended, the value will be kept as pending, but will not be published,
    /// until the enumerator is resumed.
    /// Reentrant attempts replace the pending value without publishing it directly.
    /// <para>If the current value and the new value are the same (based on the default <see cref="EqualityComparer{T}"/>),
    /// the method returns and the new value is not kept.</para>
    /// </remarks>
    public void Yield(T value, bool hasValue)
    {
      if (OnAvailable == null) return;

      // A value equal to the current one is dropped, but only when the current slot is filled and
      // its emptiness matches hasValue. With an empty current, for example, Yield(x, true) is
      // always kept even if x equals the stored default.
      if ((Flags & FLAG_HAS_CURRENT) != 0
        && ((Flags & FLAG_IS_CURRENT_EMPTY) != 0) != hasValue
        && EqualityComparer<T>.Default.Equals(Current, value))
        return;

      // Only one pending slot exists, so an unread pending value is overwritten and never
      // published.
      Pending = value;

      if (hasValue)
        Flags &= ~FLAG_IS_PENDING_EMPTY;
      else
        Flags |= FLAG_IS_PENDING_EMPTY;

      Flags |= FLAG_HAS_PENDING;
      
      if ((Flags & (FLAG_SUSPENDED | FLAG_PUBLISHING)) == 0)
      {
        // Setting the publishing flag while publishing makes reentrant Yield calls from the handler
        // store without recursing. The finally block clears the flag even if the handler throws.
        Flags |= FLAG_PUBLISHING;

        try
        {
          do
          {
            Flags &= ~FLAG_MOVE_NEXT_CALLED;
            OnAvailable(this);
          }
          while ((Flags & FLAG_MOVE_NEXT_CALLED) != 0 && (Flags & FLAG_HAS_PENDING) != 0
            && (Flags & FLAG_SUSPENDED) == 0);
        }
        finally
        {
          // A Suspend made by the handler during the loop is kept, so any items still pending
          // wait for Resume.
          Flags &= ~FLAG_PUBLISHING;
        }
      }
    }

    /// <summary>Moves the enumerator to the next value to be published, if any.</summary>
    /// <returns>true if the value could be retrieved; otherwise false.</returns>
    public bool MoveNext()
    {
      Flags |= FLAG_MOVE_NEXT_CALLED;

      // Previous is held for only one step. Each MoveNext drops the old Previous so it is not kept
      // alive.
      if ((Flags & FLAG_HAS_PREVIOUS) == FLAG_HAS_PREVIOUS)
      {
        Flags &= ~FLAG_HAS_PREVIOUS;
        Previous = default(T);
      }

      // Resets the revision view so the next revision MoveNext starts with the removal of the new
      // Previous.
      Flags &= ~FLAG_MOVE_NEXT_REVISION_CALLED;

      if ((Flags & FLAG_HAS_PENDING) == 0)
        return false;

      // Previous is recorded only when Current held a non-empty value. An empty value stands for
      // "no item", so no removal is owed for it.
      if ((Flags & (FLAG_IS_CURRENT_EMPTY | FLAG_HAS_CURRENT)) == FLAG_HAS_CURRENT)
      {
        Previous = Current;
        Flags |= FLAG_HAS_PREVIOUS;
      }
      else
        Previous = default(T);

      Current = Pending;
      Pending = default(T);

      if ((Flags & FLAG_IS_PENDING_EMPTY) != 0)
        Flags |= FLAG_IS_CURRENT_EMPTY;
      else
        Flags &= ~FLAG_IS_CURRENT_EMPTY;

      Flags |= FLAG_HAS_CURRENT;
      Flags &= ~(FLAG_IS_PENDING_EMPTY | FLAG_HAS_PENDING);

      return true;
    }

    /// <summary>Returns the current value and whether it contains a value.</summary>
    /// <param name="hasValue">true if the current value is a non-empty value; otherwise false.</param>
    /// <returns>The nullable value most recently enqueued.</returns>
    /// <exception cref="System.InvalidOperationException">No value to retrieve because either
    /// the read state is at an invalid position in the sequence.</exception>
    public T GetValue(out bool hasValue)
    {
      if ((Flags & FLAG_HAS_CURRENT) == 0)
        throw new InvalidOperationException();

      hasValue = (Flags & FLAG_IS_CURRENT_EMPTY) == 0;
      return Current;
    }

    bool IRevisionEnumerator<T>.MoveNext()
    {
      // Previous is cleared here once the removal step has been seen. The HAS_PREVIOUS flag stays
      // set so GetRevision still reports an Insert at index 0 until the next step.
      if ((Flags & FLAG_HAS_PREVIOUS) == FLAG_HAS_PREVIOUS)
        Previous = default(T);

      // Each value change maps to a removal followed by an insertion. This first call only
      // switches from the Remove of Previous to the Insert of Current, without consuming Pending.
      if ((Flags & FLAG_MOVE_NEXT_REVISION_CALLED) == 0)
      {
        if ((Flags & (FLAG_HAS_PREVIOUS | FLAG_IS_CURRENT_EMPTY | FLAG_HAS_CURRENT))
          == (FLAG_HAS_PREVIOUS | FLAG_HAS_CURRENT))
        {
          Flags |= FLAG_MOVE_NEXT_REVISION_CALLED;
          return true;
        }
      }

      // After a real step, true is returned when there is something to report: either an insertion
      // of a non-empty Current, or the removal of Previous when the new value is empty.
      return MoveNext() && ((Flags & FLAG_IS_CURRENT_EMPTY) == 0 || (Flags & FLAG_HAS_PREVIOUS) != 0);
    }

    T IRevisionEnumerator<T>.GetRevision(out int index, out RevisionOperation operation, out RevisionHint hint)
    {
      hint = RevisionHint.None;
      index = 0;

      if ((Flags & FLAG_HAS_PREVIOUS) != 0)
      {
        // This is the first step after a change, so Previous is reported as a Remove. It is
        // flagged Replacement when an Insert of a non-empty Current will follow.
        if ((Flags & FLAG_MOVE_NEXT_REVISION_CALLED) == 0)
        {
          if ((Flags & (FLAG_IS_CURRENT_EMPTY | FLAG_HAS_CURRENT)) == FLAG_HAS_CURRENT)
            hint = RevisionHint.Replacement;

          operation = RevisionOperation.Remove;
          return Previous;
        }

        operation = RevisionOperation.Insert;
        return Current;
      }

      if ((Flags & (FLAG_IS_CURRENT_EMPTY | FLAG_HAS_CURRENT)) == FLAG_HAS_CURRENT)
      {
        operation = RevisionOperation.Insert;
        return Current;
      }

      // An index of -1 with a default item means there is no revision to report. This happens when
      // Current is empty or nothing has been read yet.
      index = -1;
      operation = RevisionOperation.Insert;
      return default(T);
    }

    /// <summary>Cancels the enumerator and releases its resources.</summary>
    public void Cancel()
    {
      // Clearing OnAvailable before cancelling the linked subscription stops any further
      // publishing through this enumerator.
      OnAvailable = null;
      Pending = default(T);
      Current = default(T);
      Flags = 0;
      
      if (LinkedCancellable != null)
      {
        // The field is cleared before calling Cancel, so a reentrant or repeated Cancel does not
        // cancel the linked subscription twice.
        var subscription = LinkedCancellable;
        LinkedCancellable = null;
        subscription.Cancel();
      }
    }
  }
}
