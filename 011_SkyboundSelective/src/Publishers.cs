/*
 * Provides publishers for sequences fixed at creation: an empty one, one holding a single
 * invariant value, and one wrapping an array. Each Subscribe creates a fresh enumerator, calls the
 * handler with it synchronously, and returns that enumerator as the subscription's cancellable.
 * The empty and single enumerators share the state machine in EmptyOrSingleEnumerator. The array
 * publisher walks indexes through ReadOnlyListRevisionEnumerator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Skybound.Selective
{
  /// <summary>
  /// Tracks the read position shared by the empty and single enumerators; Cancel only changes the
  /// state, so reads after it throw.
  /// </summary>
  internal abstract class EmptyOrSingleEnumerator : ICancellable
  {
    private enum ReadState
    {
      New,
      MoveNext,
      Complete,
      Cancelled
    }

    public void Cancel()
    {
      State = ReadState.Cancelled;
    }

    private ReadState State = ReadState.New;

    /// <summary>Moves this enumerator to the next value in the sequence, if any.</summary>
    public bool MoveNext()
    {
      // The first call moves New to MoveNext and returns true, and the second moves to Complete
      // and returns false; later calls, and any call after Cancel, return false without changing
      // state.
      switch (State)
      {
        case ReadState.New:
          State = ReadState.MoveNext;
          return true;

        case ReadState.MoveNext:
          State = ReadState.Complete;
          break;
      }

      return false;
    }

    protected bool IsComplete => State == ReadState.Complete;


    /// <summary>
    /// Reads are allowed only after the first MoveNext and before Cancel; in the New or Cancelled
    /// state this throws.
    /// </summary>
    protected void RequireMoveNextOrCompleteState()
    {
      if (State != ReadState.MoveNext && State != ReadState.Complete)
        throw new InvalidOperationException();
    }
  }

  internal sealed class EmptyPublisher<T> : IEmptyPublisher<T>
  {
    public static IChannelEnumerator<T> GetEnumerator()
    {
      return new Enumerator();
    }

    /// <summary>
    /// The handler runs before Subscribe returns, so the caller receives the cancellable only after
    /// that first call.
    /// </summary>
    public ICancellable Subscribe(Action<IChannelEnumerator<T>> onNext)
    {
      // not required to be thread-safe
      var enumerator = new Enumerator();
      onNext(enumerator);
      return enumerator;
    }

    public ICancellable Subscribe(Action<IRevisionEnumerator<T>> onNext)
    {
      var enumerator = new Enumerator();
      onNext(enumerator);
      return enumerator;
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
      yield break;
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      yield break;
    }

    int IReadOnlyCollection<T>.Count => 0;

    T IReadOnlyList<T>.this[int index] => throw new ArgumentOutOfRangeException(nameof(index));


    public static readonly EmptyPublisher<T> Instance = new EmptyPublisher<T>();
    

    /// <summary>
    /// Through the channel interface the single MoveNext step succeeds and GetValue reports no
    /// value; through the revision interface MoveNext returns false, so no revision is read.
    /// </summary>
    private sealed class Enumerator : EmptyOrSingleEnumerator, IChannelEnumerator<T>
    {
      public T GetValue(out bool hasValue)
      {
        RequireMoveNextOrCompleteState();
        hasValue = false;
        return default(T);
      }

      bool IRevisionEnumerator<T>.MoveNext()
      {
        return false;
      }

      public T GetRevision(out Int32 index, out RevisionOperation operation, out RevisionHint hint)
      {
        throw new InvalidOperationException();
      }
    }
  }

  [DebuggerStepThrough]
  internal sealed class SinglePublisher<T> : IInvariantPublisher<T>, IChannel<T>
  {
    private readonly T _InvariantValue;

    public SinglePublisher(T invariantValue)
    {
      _InvariantValue = invariantValue;
    }

    public T InvariantValue => _InvariantValue;

    int IReadOnlyCollection<T>.Count => 1;

    T IReadOnlyList<T>.this[int index]
    {
      get
      {
        if (index != 0)
          throw new ArgumentOutOfRangeException(nameof(index));

        return _InvariantValue;
      }
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
      yield return InvariantValue;
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      yield return InvariantValue;
    }

    public IChannelEnumerator<T> GetEnumerator()
    {
      return new Enumerator(_InvariantValue);
    }

    public ICancellable Subscribe(Action<IChannelEnumerator<T>> onAvailable)
    {
      var enumerator = new Enumerator(_InvariantValue);
      onAvailable(enumerator);
      return enumerator;
    }

    public ICancellable Subscribe(Action<IRevisionEnumerator<T>> onAvailable)
    {
      var enumerator = new Enumerator(_InvariantValue);
      onAvailable(enumerator);
      return enumerator;
    }

    private sealed class Enumerator : EmptyOrSingleEnumerator, IChannelEnumerator<T>
    {
      private readonly T Value;

      public Enumerator(T value)
      {
        Value = value;
      }

      /// <summary>
      /// While on the item, this reports an insert at index 0; after completion, it reports index
      /// -1 with a default item, still as an insert.
      /// </summary>
      public T GetRevision(out int index, out RevisionOperation operation, out RevisionHint hint)
      {
        RequireMoveNextOrCompleteState();
        hint = RevisionHint.None;
        operation = RevisionOperation.Insert;
        if (!IsComplete)
        {
          index = 0;
          return Value;
        }

        index = -1;
        return default(T);
      }

      public T GetValue(out bool hasValue)
      {
        RequireMoveNextOrCompleteState();
        
        hasValue = true;
        return Value;
      }
    }
  }

  [DebuggerStepThrough]
  internal sealed class InvariantSelector<T> : IInvariantPublisher<T>
  {
    /// <summary>
    /// Holds the caller's array by reference, so the count, the indexer and the enumerators all
    /// read it directly.
    /// </summary>
    private readonly T[] Array;

    public InvariantSelector(T[] array)
    {
      Array = array;
    }


    public int Count => Array.Length;

    public T this[int index] => Array[index];

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return Array.GetEnumerator();
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
      return ((IEnumerable<T>)Array).GetEnumerator();
    }

    public IRevisionEnumerator<T> GetEnumerator()
    {
      // not required to be thread-safe
      return new ReadOnlyListRevisionEnumerator<T>(Array);
    }

    public ICancellable Subscribe(Action<IRevisionEnumerator<T>> onAvailable)
    {
      // not required to be thread-safe
      var enumerator = GetEnumerator();
      onAvailable(enumerator);
      return enumerator;
    }
  }

  /// <summary>
  /// Index is -1 before the first MoveNext; a null list marks the enumerator as exhausted or
  /// cancelled.
  /// </summary>
  internal class ReadOnlyListRevisionEnumerator<T> : IRevisionEnumerator<T>
  {
    private IReadOnlyList<T> ReadOnlyList;
    private int Index;

    public ReadOnlyListRevisionEnumerator(IReadOnlyList<T> readOnlyList)
    {
      ReadOnlyList = readOnlyList;
      Index = -1;
    }

    /// <summary>
    /// Advances while another element remains; for a two-element list, calls return true, true,
    /// then false, and the false call drops the list so further reads throw.
    /// </summary>
    public bool MoveNext()
    {
      if (ReadOnlyList != null && Index < ReadOnlyList.Count - 1)
      {
        ++Index;
        return true;
      }

      ReadOnlyList = null;
      return false;
    }

    /// <summary>
    /// Reports every element as an insert at its own index, so applying the revisions in order to
    /// an empty list rebuilds the sequence.
    /// </summary>
    public T GetRevision(out Int32 index, out RevisionOperation operation, out RevisionHint hint)
    {
      if (ReadOnlyList == null || Index < 0)
        throw new InvalidOperationException();

      index = Index;
      operation = RevisionOperation.Insert;
      hint = RevisionHint.None;
      return ReadOnlyList[Index];
    }

    public void Cancel()
    {
      ReadOnlyList = null;
    }
  }
}
