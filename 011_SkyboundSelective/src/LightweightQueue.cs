/*
 * Implements a double-ended queue whose storage depends on the count. An empty queue stores
 * nothing, a single item sits in _Item1, and two or more items live in a circular array addressed
 * from _FirstItemIndex. The enqueue methods move a single item into a new array and grow a full
 * array through IncreaseCapacity. The dequeue methods move the last remaining item back into
 * _Item1 and drop the array. No member synchronizes access.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Skybound.Selective
{
  /// <summary>
  /// Represents a fully unsynchronized double-sided queue that holds a single item without allocating an array.
  /// </summary>
  [DebuggerTypeProxy(typeof(LightweightQueue<>.DebuggerProxy))]
  internal struct LightweightQueue<T>
  {
    /// <summary>Returns the count of items in this queue.</summary>
    public int Count => _Count;
    /// <summary>
    /// Selects the storage mode: 0 means empty, 1 means the item is in _Item1, and 2 or more means
    /// the items are in _ItemArray.
    /// </summary>
    private int _Count;

    private T _Item1;
    /// <summary>
    /// Array slot of the left-most item when the count is 2 or more; logical item i is at
    /// (_FirstItemIndex + i) % _ItemArray.Length.
    /// </summary>
    private int _FirstItemIndex;
    private T[] _ItemArray;

    /// <summary>Enqueues an item to the left of this queue.</summary>
    public void EnqueueFirst(T item)
    {
      int slots = _Count;
      switch (slots)
      {
        case 0:
          _Count = 1;
          _Item1 = item;
          return;

        // Moves to an array with the new item at slot 0 and the former single item at slot 1, so
        // the new item becomes the left-most.
        case 1:
          ++_Count;
          _ItemArray = new T[4];
          _FirstItemIndex = 0;
          _ItemArray[0] = item;
          _ItemArray[1] = _Item1;
          _Item1 = default(T);
          return;

        default:
          if (_Count == _ItemArray.Length)
            IncreaseCapacity();          

          ++_Count;

          // Steps the head back one slot, wrapping from 0 to the last slot; with length 4 and head
          // 0, the new item goes to slot 3.
          _FirstItemIndex = (_FirstItemIndex == 0 ? _ItemArray.Length - 1 : _FirstItemIndex - 1);
          _ItemArray[_FirstItemIndex] = item;
          return;
      }
    }

    /// <summary>Enqueues an item to the right of this queue.</summary>
    public void EnqueueLast(T item)
    {
      int slots = _Count;
      switch (slots)
      {
        case 0:
          _Count = 1;
          _Item1 = item;
          return;

        case 1:
          ++_Count;
          // Here the new array starts with eight slots, and the former single item stays left-most
          // at slot 0.
          _ItemArray = new T[8];
          _FirstItemIndex = 0;
          _ItemArray[0] = _Item1;
          _ItemArray[1] = item;
          _Item1 = default(T);
          return;

        default:
          if (_Count == _ItemArray.Length)
            IncreaseCapacity();          

          // Writes just past the right end with wrap-around: with length 8, head 6 and count 3,
          // the item goes to slot (6 + 3) % 8 = 1.
          _ItemArray[(_FirstItemIndex + _Count++) % _ItemArray.Length] = item;
          return;
      }
    }

    /// <summary>
    /// Called only when the array is full; the new length is length * 4 / 3 (4 becomes 5, 8 becomes
    /// 10), and the copy resets the head to slot 0.
    /// </summary>
    private void IncreaseCapacity()
    {
      T[] newArray = new T[_ItemArray.Length * 4 / 3];
      if (_FirstItemIndex + _Count <= _ItemArray.Length)
      {
        Array.Copy(_ItemArray, newArray, _Count);
      }
      else
      {
        // Wrapped case: copies from the head to the end of the array first, then the wrapped part
        // from slot 0; with length 4 and head 2, old slots 2,3 then 0,1 fill new slots 0 to 3.
        Array.Copy(_ItemArray, _FirstItemIndex, newArray, 0, _ItemArray.Length - _FirstItemIndex);
        Array.Copy(_ItemArray, 0, newArray, _ItemArray.Length - _FirstItemIndex, _Count - (_ItemArray.Length - _FirstItemIndex));
      }

      _ItemArray = newArray;
      _FirstItemIndex = 0;
    }

    /// <summary>Dequeues the left-most item of this queue.</summary>
    /// <exception cref="InvalidOperationException">The queue is empty.</exception>
    public T DequeueFirst()
    {
      T value;
      switch (_Count)
      {
        case 0:
          throw new InvalidOperationException();

        case 1:
          _Count = 0;
          value = _Item1;
          _Item1 = default(T);
          break;

        default:
          value = _ItemArray[_FirstItemIndex];
          // When one item remains, it moves to _Item1 and the array is released; otherwise the
          // vacated slot is cleared and the head advances with wrap-around.
          if (--_Count == 1)
          {
            _Item1 = _ItemArray[(_FirstItemIndex + 1) % _ItemArray.Length];
            _ItemArray = null;
            _FirstItemIndex = 0;
          }
          else
          {
            _ItemArray[_FirstItemIndex] = default(T);
            _FirstItemIndex = (_FirstItemIndex + 1) % _ItemArray.Length;
          }

          break;
      }

      return value;
    }

    /// <summary>Dequeues the right-most item of this queue.</summary>
    /// <exception cref="InvalidOperationException">The queue is empty.</exception>
    public T DequeueLast()
    {
      T value;
      switch (_Count)
      {
        case 0:
          throw new InvalidOperationException();

        case 1:
          _Count = 0;
          value = _Item1;
          _Item1 = default(T);
          break;

        default:
          value = _ItemArray[(_FirstItemIndex + _Count - 1) % _ItemArray.Length];
          // The right-most slot is (head + count - 1) % length; after the decrement, (head +
          // count) % length names that same slot, which is then cleared.
          if (--_Count == 1)
          {
            _Item1 = _ItemArray[_FirstItemIndex % _ItemArray.Length];
            _ItemArray = null;
            _FirstItemIndex = 0;
          }
          else
          {
            _ItemArray[(_FirstItemIndex + _Count) % _ItemArray.Length] = default(T);
          }

          break;
      }

      return value;
    }

    /// <summary>Retrieves an item at a given index.</summary>
    /// <param name="index">The index of the item in the queue to retrieve.</param>
    /// <returns>The item at the given index.</returns>
    public T this[int index]
    {
      get
      {
        switch (_Count)
        {
          case 0:
            throw new ArgumentOutOfRangeException(nameof(index));

          case 1:
            if (index != 0)
              throw new ArgumentOutOfRangeException(nameof(index));

            return _Item1;

          default:
            if (index < 0 || index >= _Count)
              throw new ArgumentOutOfRangeException(nameof(index));

            return _ItemArray[(_FirstItemIndex + index) % _ItemArray.Length];
        }
      }
    }

    [ExcludeFromCodeCoverage]
    internal class DebuggerProxy
    {
      private readonly LightweightQueue<T> Queue;

      public DebuggerProxy(LightweightQueue<T> queue)
      {
        this.Queue = queue;
      }

      [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
      public T[] Values
      {
        get
        {
          var queue = Queue;

          if (queue.Count == 0) return new T[0];
          if (queue.Count == 1) return new[] { Queue._Item1 };
          return Queue._ItemArray.Take(Queue._Count).ToArray();
        }
      }
    }
  }
}
