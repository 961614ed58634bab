using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Selective
{
  /// <summary>
  /// Provides additional methods to manipulate sequences, similar to those provided by <see cref="Enumerable"/>.
  /// </summary>
  public static class EnumerableEx
  {
    /// <summary>
    /// Returns a sequence where an element follows one or more preceding terms.
    /// </summary>
    /// <typeparam name="T">The type of element.</typeparam>
    /// <param name="first">The first element in the sequence.</param>
    /// <param name="predicate">A function to verify whether an element should be added to the sequence.</param>
    /// <param name="getNext">A function to get the next element in the sequence.</param>
    /// <returns>A sequence of recursive elements.</returns>
    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    public static IEnumerable<T> CreateRecursive<T>(T first, Func<T, bool> predicate, Func<T, T> getNext)
    {
      // Arguments are checked here, outside the iterator, so bad arguments throw at the call
      // rather than on the first MoveNext.
      if (predicate == null) throw new ArgumentNullException(nameof(predicate));
      if (getNext == null) throw new ArgumentNullException(nameof(getNext));

      return CreateRecursiveDeferred(first, predicate, getNext);
    }

    private static IEnumerable<T> CreateRecursiveDeferred<T>(T first, Func<T, bool> predicate, Func<T, T> getNext)
    {
      // predicate is also applied to first, so a false first yields an empty sequence. If the
      // predicate never fails, the sequence is endless.
      while (predicate(first))
      {
        yield return first;
        first = getNext(first);
      }
    }

    /// <summary>
    /// Returns a sequence where an element may produce multiple sequences that iterate upon the first term.
    /// </summary>
    /// <typeparam name="T">The type of element.</typeparam>
    /// <param name="first">The first element in the sequence.</param>
    /// <param name="predicate">A function to verify whether an element should be enumerated in the sequence.
    /// If false, theIEnumerable&lt;T&gt; returned by <paramref name="getNext"/> is no longer enumerated for
    /// subsequent sequences.</param>
    /// <param name="getNext">A function to get the next element in the sequence, enumerated in a last-in, first-out order.</param>
    /// <returns>A sequence of elements.</returns>
    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    public static IEnumerable<T> CreateManyRecursive<T>(T first, Func<T, bool> predicate, Func<T, IEnumerable<T>> getNext)
    {
      if (predicate == null) throw new ArgumentNullException(nameof(predicate));
      if (getNext == null) throw new ArgumentNullException(nameof(getNext));

      return CreateManyRecursiveDeferred(first, predicate, getNext);
    }

    private static IEnumerable<T> CreateManyRecursiveDeferred<T>(T first, Func<T, bool> predicate, Func<T, IEnumerable<T>> getNext)
    {
      if (!predicate(first))
        yield break;

      yield return first;

      // This works as a stack. Children are inserted at the front in their own order, so the walk
      // is depth-first and preorder. For example, children [a, b] of the root are visited as a,
      // then a's subtree, then b.
      var toEnumerate = new List<T>();

      int index = 0;
      foreach (var item in getNext(first))
        toEnumerate.Insert(index++, item);

      while (toEnumerate.Count > 0)
      {
        var pop = toEnumerate[0];
        toEnumerate.RemoveAt(0);

        yield return pop;

        // getNext runs twice per node here, once for Any and once for the loop, so it should
        // return a repeatable sequence. A false predicate still yields the node but stops its
        // children from being expanded.
        if (getNext(pop).Any() && predicate(pop))
        {
          index = 0;
          foreach (var item in getNext(pop))
            toEnumerate.Insert(index++, item);
        }
      }
    }

    /// <summary>
    /// Projects each element of a sequence to an IEnumerable&lt;T&gt;, and flattens the resulting sequences into
    /// one sequence, then recursively projects each element into an IEnumerable&lt;T&gt; into a sequence.
    /// </summary>
    /// <typeparam name="T">The type of elements in the original sequence.</typeparam>
    /// <param name="sequence">The original sequence.</param>
    /// <param name="getNext">The recursive function to specify the next sequence of items for each element.</param>
    /// <returns>The flattened recursive sequence.</returns>
    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    public static IEnumerable<T> SelectRecursive<T>(this IEnumerable<T> sequence, Func<T, IEnumerable<T>> getNext)
    {
      if (sequence == null) throw new ArgumentNullException(nameof(sequence));
      if (getNext == null) throw new ArgumentNullException(nameof(getNext));

      return SelectRecursiveDeferred(sequence, getNext);
    }

    private static IEnumerable<T> SelectRecursiveDeferred<T>(IEnumerable<T> sequence, Func<T, IEnumerable<T>> getNext)
    {
      // Each element starts its own depth-first walk with an always-true predicate, so a cycle in
      // getNext makes the sequence endless.
      foreach (T element in sequence)
        foreach (var item in CreateManyRecursive(element, t => true, getNext))
          yield return item;
    }

    /// <summary>
    /// Finds the index of an element within a sequence.
    /// </summary>
    /// <typeparam name="T">The type of element in the list.</typeparam>
    /// <param name="sequence">The sequence to be searched.</param>
    /// <param name="item">The item to locate within the sequence.</param>
    /// <param name="comparer">The comparer to use when evaluating equality of elements.</param>
    /// <returns>The index of <paramref name="item"/> if found within <paramref name="sequence"/>;
    /// otherwise, -1 if not found.</returns>
    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    public static int IndexOf<T>(this IEnumerable<T> sequence, T item, IEqualityComparer<T> comparer = null)
    {
      if (sequence == null) throw new ArgumentNullException(nameof(sequence));
      // A null comparer falls back to the default equality comparer for T.
      if (comparer == null) comparer = EqualityComparer<T>.Default;

      int index = 0;
      foreach (T element in sequence)
      {
        if (comparer.Equals(element, item))
          return index;
        ++index;
      }

      return -1;
    }

    /// <summary>Returns the distinct elements of a sequence in the order of their first occurrence.</summary>
    public static IEnumerable<T> DistinctOrdered<T>(this IEnumerable<T> sequence, IEqualityComparer<T> comparer = null)
    {
      // This method is itself an iterator, so the null check on sequence and the set creation are
      // deferred until enumeration. A null comparer makes HashSet use the default comparer.
      HashSet<T> found = new HashSet<T>(comparer);
      foreach (T element in sequence)
      {
        if (found.Add(element))
          yield return element;
      }
    }
  }
}
