using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Selective
{
  /// <summary>
  /// Represents a stateful enumerator of a sequence of revisions pending publication to a channel.
  /// </summary>
  public sealed class RevisionEnumerator<T> : IRevisionEnumerator<T>
  {
    /// <summary>Initializes a new instance of the <see cref="RevisionEnumerator`1"/>
    /// class with the specified publish action and linked cancellable.</summary>
    /// <param name="linkedCancellable">An instance of the
    ///   <see cref="ICancellable"/>
    ///   type, used to track a subscription to a hot channel.</param>
    public RevisionEnumerator(Action<IRevisionEnumerator<T>> onFlush, ICancellable linkedCancellable)
    {
      if (onFlush == null) throw new ArgumentNullException(nameof(onFlush));

      this.OnFlush = onFlush;
      this.LinkedCancellable = linkedCancellable;
    }

    /// <summary>
    /// OnFlush becomes null after Cancel. Enqueue and Flush then do nothing, so revisions added
    /// after cancelling are dropped.
    /// </summary>
    private Action<IRevisionEnumerator<T>> OnFlush;
    private ICancellable LinkedCancellable;

    /// <summary>
    /// LightweightQueue is a mutable struct, so it must stay in a field and be changed in place.
    /// Copying it to a local and mutating the copy would lose the change.
    /// </summary>
    private LightweightQueue<Revision<T>> Pending;
    private Revision<T> CurrentRevision;

    private int Flags;

    private const int FLAG_SUSPENDED = 0x01;
    private const int FLAG_MOVE_NEXT_CALLED = 0x02;
    private const int FLAG_HAS_CURRENT_REVISION = 0x04;

    /// <summary>Enqueues a new item to the queue of revisions pending publication.</summary>
    /// <param name="revision">The item to add to the queue.</param>
    public void Enqueue(Revision<T> revision)
    {
      if (OnFlush != null)
        Pending.EnqueueLast(revision);
    }

    /// <summary>Enqueues a range of items to the queue of revisions pending publication.</summary>
    /// <param name="revisions">The sequence of revisions to add to the queue.</param>
    public void EnqueueRange(IEnumerable<Revision<T>> revisions)
    {
      if (OnFlush != null)
      {
        foreach(var item in revisions)
          Pending.EnqueueLast(item);
      }
    }

    /// <summary>Sets the flush availability of this enumerator, which publishes any pending items for stateful enumeration.</summary>
    /// <remarks>
    /// This method will publish synchronously prior to returning. If the enumerator is currently suspended, the publish
    /// event will return immediately without publishing.
    /// </remarks>
    public void Flush()
    {
      // Flush does nothing while already flushing. This lets the handler enqueue more revisions,
      // which the running loop picks up because it checks Pending.Count again on each pass.
      if (Pending.Count > 0 && (Flags & FLAG_SUSPENDED) == 0 && OnFlush != null)
      {
        Flags |= FLAG_SUSPENDED;

        try
        {
          do
          {
            Flags &= ~FLAG_MOVE_NEXT_CALLED;
            OnFlush(this);
          }
          while (Pending.Count > 0 && (Flags & FLAG_MOVE_NEXT_CALLED) != 0);
        }
        finally
        {
          Flags &= ~FLAG_SUSPENDED;
        }
      }
    }
    
    /// <summary>Moves this enumerator to the next value of the sequence, if any.</summary>
    public bool MoveNext()
    {
      Flags |= FLAG_MOVE_NEXT_CALLED;

      if (Pending.Count == 0)
      {
        // FLAG_HAS_CURRENT_REVISION is not cleared here. After reaching the end, GetRevision
        // therefore returns a default revision instead of throwing.
        CurrentRevision = default(Revision<T>);
        return false;
      }

      CurrentRevision = Pending.DequeueFirst();
      Flags |= FLAG_HAS_CURRENT_REVISION;
      return true;
    }

    /// <summary>
    /// Gets the item and sequence revision description of the item enumerated most recently.
    /// </summary>
    /// <param name="index">Returns the index of a affected item in a hypothetical sequence of item.</param>
    /// <param name="operation">Returns whether an item was inserted or removed from the sequence.</param>
    /// <param name="hint">Returns a flag hinting that a revision may have portentous meaning in certain contexts.</param>
    public T GetRevision(out int index, out RevisionOperation operation, out RevisionHint hint)
    {
      if ((Flags & FLAG_HAS_CURRENT_REVISION) == 0)
        throw new InvalidOperationException();

      hint = RevisionHint.None;
      index = CurrentRevision.Index;
      operation = CurrentRevision.Operation;
      var item = CurrentRevision.Item;

      // The hints look ahead only to the next pending revision. A Remove followed by an Insert at
      // the same index is a Replacement. A Remove followed by an Insert of an equal item at a
      // different index is a Reorder.
      if (operation == RevisionOperation.Remove && Pending.Count > 0)
      {
        var next = Pending[0];

        if (next.Operation == RevisionOperation.Insert)
        {
          if (next.Index == index)
            hint = RevisionHint.Replacement;
          else if (EqualityComparer<T>.Default.Equals(item, next.Item))
            hint = RevisionHint.Reorder;
        }
      }

      return item;
    }


    /// <summary>Cancels the enumerator and releases its resources.</summary>
    public void Cancel()
    {
      OnFlush = null;
      // Assigning default drops the queue's array and any single item in one step.
      Pending = default(LightweightQueue<Revision<T>>);
      CurrentRevision = default(Revision<T>);
      Flags = 0;

      if (LinkedCancellable != null)
      {
        var subscription = LinkedCancellable;
        LinkedCancellable = null;
        subscription.Cancel();
      }
    }
  }
}
