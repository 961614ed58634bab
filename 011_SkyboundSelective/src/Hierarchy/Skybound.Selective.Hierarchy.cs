/*
 * Keeps a doubly linked chain of items in step with index-based insert and remove revisions, and
 * exposes tree nodes through a non-generic view. The linker leaves link storage to subclasses
 * through four get/set accessors and holds a cursor (an item and its index) plus a count. A
 * revision at index i is therefore reached by walking from the last touched position rather than
 * from the head.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;


namespace Skybound.Selective.Hierarchy
{
	public abstract class AbstractNodeLinker<T> where T : class
	{
		protected abstract T GetNext(T item);

		protected abstract T GetPrevious(T item);

		protected abstract void SetNext(T item, T next);

		protected abstract void SetPrevious(T item, T previous);

		/// <summary>
		/// Removal unlinks revision.Item through its own neighbours, so the index serves only for
		/// the range check and for moving the cursor.
		/// </summary>
		public void ApplyRevision(Revision<T> revision)
		{
			if (revision.Operation == RevisionOperation.Remove)
			{
				if (revision.Index < 0 || revision.Index >= this.Count)
					throw new ArgumentException("revision");
				T next = this.GetNext(revision.Item);
				T previous = this.GetPrevious(revision.Item);
				this.SetNext(revision.Item, default(T));
				this.SetPrevious(revision.Item, default(T));
				if ((object)next != null)
					this.SetPrevious(next, previous);
				if ((object)previous != null)
					this.SetNext(previous, next);
				// If the cursor's item was removed, the cursor moves to the next item, which now
				// holds the same index, or else to the previous one, one index lower; with
				// neither, the chain is empty and the cursor resets. A cursor past the removed
				// index shifts down, e.g. 2 becomes 1 when index 0 is removed.
				if (this.FocusIndex == revision.Index)
				{
					if ((object)next != null)
						this.Focus = next;
					else if ((object)previous != null)
					{
						this.Focus = previous;
						--this.FocusIndex;
					}
					else
					{
						this.Focus = default(T);
						this.FocusIndex = 0;
					}
				}
				else if (this.FocusIndex > revision.Index)
					--this.FocusIndex;
				--this.Count;
			}
			else
			{
				if (revision.Operation != RevisionOperation.Insert)
					return;
				// Appending walks the cursor to the last item and links the new item after it,
				// leaving the cursor on the old last item; on an empty chain the loop does not run
				// and the new item becomes the cursor at index 0.
				if (revision.Index == this.Count)
				{
					for (; this.FocusIndex < this.Count - 1; ++this.FocusIndex)
						this.Focus = this.GetNext(this.Focus);
					this.SetPrevious(revision.Item, this.Focus);
					if ((object)this.Focus == null)
						this.Focus = revision.Item;
					else
						this.SetNext(this.Focus, revision.Item);
				}
				else
				{
					if (revision.Index < 0 || revision.Index > this.Count)
						throw new ArgumentException("revision");
					// The cursor steps one link at a time until it sits on the item currently at
					// the target index, and the new item is spliced in before it, taking over that
					// index.
					if (revision.Index > this.FocusIndex)
					{
						do
						{
							++this.FocusIndex;
							this.Focus = this.GetNext(this.Focus);
						}
						while (revision.Index > this.FocusIndex);
					}
					else if (revision.Index < this.FocusIndex)
					{
						do
						{
							--this.FocusIndex;
							this.Focus = this.GetPrevious(this.Focus);
						}
						while (revision.Index < this.FocusIndex);
					}
					T previous = this.GetPrevious(this.Focus);
					this.SetPrevious(revision.Item, previous);
					this.SetNext(revision.Item, this.Focus);
					this.SetPrevious(this.Focus, revision.Item);
					if ((object)previous != null)
						this.SetNext(previous, revision.Item);
					this.Focus = revision.Item;
				}
				++this.Count;
			}
		}

		private T Focus;
		private int FocusIndex;
		private int Count;
	}
}

namespace Skybound.Selective.Hierarchy
{
	[DebuggerStepThrough]
	[DebuggerDisplay("{DebugDisplay()}")]
	public abstract class AbstractNode<T> : INode<T>, INode
	{
		private string DebugDisplay()
		{
			if (!this.Item.HasValue)
				return "";
			return Convert.ToString((object)this.Item.Value);
		}

		public abstract Optional<T> Item { get; }

		public abstract INode<T> ParentNode { get; }

		public abstract IEnumerable<INode<T>> ChildNodes { get; }

		public abstract INode<T> PreviousSibling { get; }

		public abstract INode<T> NextSibling { get; }

		Optional<object> INode.Item
		{
			get
			{
				return (Optional<object>)this.Item;
			}
		}

		INode INode.ParentNode
		{
			get
			{
				return (INode)this.ParentNode;
			}
		}

		IEnumerable<INode> INode.ChildNodes
		{
			get
			{
				return this.ChildNodes.OfType<INode>();
			}
		}

		INode INode.PreviousSibling
		{
			get
			{
				return (INode)this.PreviousSibling;
			}
		}

		INode INode.NextSibling
		{
			get
			{
				return (INode)this.NextSibling;
			}
		}
	}
}
