using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Skybound.Selective
{
  /// <summary>
  /// Represents a single change to a sequence.
  /// </summary>
  /// <typeparam name="T">The type of item in the sequence.</typeparam>
  public struct Revision<T>
  {
    /// <summary>Gets or sets the index of this sequence revision.</summary>
    public int Index { get; set; }

    /// <summary>Gets or sets the item in the sequence that was removed or inserted.</summary>
    public T Item { get; set; }

    /// <summary>Gets or sets whether the revision is an insert or removal.</summary>
    public RevisionOperation Operation { get; set; }

    /// <summary>Returns a human-readable debug string describing the revision.</summary>
    /// <returns>A human-readable debug string describing the revision.</returns>
    public override String ToString()
    {
      // Item is passed through Convert.ToString, so a null item prints as empty text.
      return "[" + Operation + " Index=" + Index + " Item=" + Convert.ToString(Item) + "]";
    }
  }

  /// <summary>
  /// Provides methods to create and inspect a single sequence revision.
  /// </summary>
  [DebuggerStepThrough]
  public static class Revision
  {
    /// <summary>
    /// Creates a single revision representing an insertion of a given item into a sequence.
    /// </summary>
    /// <typeparam name="T">The type of item in the revision.</typeparam>
    /// <param name="insertAt">The index in a sequence where an item is inserted.</param>
    /// <param name="item">The item to insert.</param>
    public static Revision<T> CreateInsert<T>(int insertAt, T item)
    {
      // Operation is left at its default value. CreateInsert relies on that default being Insert,
      // and Apply treats every other value as a removal.
      return new Revision<T>() { Index = insertAt, Item = item };
    }

    /// <summary>
    /// Creates a single revision representing a removal from a given item from a sequence.
    /// </summary>
    /// <typeparam name="T">The type of item in the sequence.</typeparam>
    /// <param name="removeAt">The index if a sequence from where an item is removed.</param>
    /// <param name="item">The item to remove.</param>
    public static Revision<T> CreateRemove<T>(int removeAt, T item)
    {
      return new Revision<T>() { Operation = RevisionOperation.Remove, Index = removeAt, Item = item };
    }

    /// <summary>
    /// Creates a revision representing the replacement of an item in a sequence with a different item.
    /// </summary>
    /// <typeparam name="T">The type of item in the sequence.</typeparam>
    /// <param name="index">The index where the item appears.</param>
    /// <param name="removed">The item in the sequence that is to be replaced.</param>
    /// <param name="inserted">The new item that replaces the removed item.</param>
    /// <returns>The two revisions that represent the replacement within the sequence.</returns>
    public static Revision<T>[] CreateReplace<T>(int index, T removed, T inserted)
    {
      // The Remove comes before the Insert at the same index. When applied in order, the list
      // length stays the same and the new item takes the old one's slot.
      return new[]
      {
        new Revision<T>() { Operation = RevisionOperation.Remove, Index = index, Item = removed },
        new Revision<T>() { Operation = RevisionOperation.Insert, Index = index, Item = inserted }
      };
    }

    /// <summary>
    /// Creates a revision representing the repositioning of an item in a sequence.
    /// </summary>
    /// <typeparam name="T">The type of item in the sequence.</typeparam>
    /// <param name="removeAt">The original index in the sequence where the item is removed.</param>
    /// <param name="insertAt">The new index in the sequence where the item is inserted.</param>
    /// <param name="item">The item in the sequence that repositions.</param>
    /// <returns>The two revisions that represent the repositioning within the sequence.</returns>
    public static Revision<T>[] CreateReorder<T>(int removeAt, int insertAt, T item)
    {
      // insertAt is read against the list after the removal has been applied. For example, to move
      // an item from index 0 to the end of a list of 3 items, use insertAt 2, not 3.
      return new[]
      {
        new Revision<T>() { Operation = RevisionOperation.Remove, Index = removeAt, Item = item },
        new Revision<T>() { Operation = RevisionOperation.Insert, Index = insertAt, Item = item }
      };
    }

    /// <summary>
    /// Returns whether this revision represents the removal of an item from a sequence.
    /// </summary>
    /// <typeparam name="T">The type of item in the sequence.</typeparam>
    public static bool IsRemove<T>(this Revision<T> revision)
    {
      return revision.Operation == RevisionOperation.Remove;
    }
    
    /// <summary>
    /// Returns whether this revision represents an insertion of an item into a sequence.
    /// </summary>
    /// <typeparam name="T">The type of item in the sequence.</typeparam>
    public static bool IsInsert<T>(this Revision<T> revision)
    {
      return revision.Operation == RevisionOperation.Insert;
    }

    /// <summary>
    /// Creates a revision instance from a specified enumerator's current state.
    /// </summary>
    /// <typeparam name="T">The type of item in the sequence.</typeparam>
    /// <param name="enumerator">The revision enumerator to inspect.</param>
    /// <returns>A new revision instance representing the enumerator's current state.</returns>
    public static Revision<T> GetRevision<T>(this IRevisionEnumerator<T> enumerator)
    {
      RevisionHint hint;
      return GetRevision(enumerator, out hint);
    }

    /// <summary>
    /// Creates a revision instance from a specified enumerator's current state.
    /// </summary>
    /// <typeparam name="T">The type of item in the sequence.</typeparam>
    /// <param name="enumerator">The revision enumerator to inspect.</param>
    /// <param name="hint">Returns a flag that hints about this revision's possible contexts.</param>
    /// <returns>A new revision instance representing the enumerator's current state.</returns>
    public static Revision<T> GetRevision<T>(this IRevisionEnumerator<T> enumerator, out RevisionHint hint)
    {
      int index;
      RevisionOperation operation;
      var item = enumerator.GetRevision(out index, out operation, out hint);

      return new Revision<T>() { Index = index, Item = item, Operation = operation };
    }

    /// <summary>
    /// Returns whether the specified enumerator has a valid following item in the sequence, and its
    /// revision description.
    /// </summary>
    /// <typeparam name="T">The type of item in the sequence.</typeparam>
    /// <param name="enumerator">The revision enumerator to inspect.</param>
    /// <param name="revision">Returns the revision description of the item following
    /// the enumerator, if available.</param>
    /// <returns>true if the enumerator has a following item; otherwise false.</returns>
    public static bool TryMoveNext<T>(this IRevisionEnumerator<T> enumerator, out Revision<T> revision)
    {
      if (enumerator.MoveNext())
      {
        revision = GetRevision(enumerator);
        return true;
      }

      // Index -1 marks that no revision was read. Applying this default revision would attempt an
      // Insert at -1, which throws.
      revision = new Revision<T>() { Index = -1 };
      return false;
    }

    /// <summary>
    /// Applies a revision to a list.
    /// </summary>
    /// <typeparam name="T">THe type of item in the list.</typeparam>
    /// <exception cref="ArgumentNullException"><paramref name="list"/> is null.</exception>
    public static void Apply<T>(this Revision<T> revision, IList<T> list)
    {
      if (list == null) throw new ArgumentNullException(nameof(list));

      // Any operation that is not Insert removes the item at Index. The Item field is ignored for
      // removals and is not checked against the list.
      if (revision.Operation == RevisionOperation.Insert)
        list.Insert(revision.Index, revision.Item);
      else
        list.RemoveAt(revision.Index);
    }
  }
}
