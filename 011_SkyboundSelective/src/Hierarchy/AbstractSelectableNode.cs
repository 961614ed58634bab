namespace Skybound.Selective.Hierarchy
{
	using System;
	using System.Diagnostics;
	using System.Linq;

	/////////////////////////////////////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// Represents a base type for implementation of the <see cref="ISelectableNode{T}"/> interface.
	/// </summary>
	///
	/// <typeparam name="T">
	/// The type of the item value contained within a node.
	/// </typeparam>
	///
	[DebuggerDisplay("{DebugDisplay()}")]
	[DebuggerStepThrough]
	public abstract class AbstractSelectableNode<T> : ISelectableNode<T>, ISelectableNode
	{
		/// <summary>
		/// Gets the underlying item value contained by the node.
		/// </summary>
		/// 
		public abstract Optional<T> Item
		{
			get;
		}

		Optional<object> ISelectableNode.Item
		{
			get
			{
				// The Optional<T> is returned where an Optional<object> is expected, which depends
				// on a conversion that Optional supplies.
				return this.Item;
			}
		}

		/// <summary>
		/// Gets a channel providing the parent node of this node.
		/// </summary>
		/// 
		public abstract IChannel<ISelectableNode<T>> ParentNode
		{
			get;
		}

		IChannel<ISelectableNode> ISelectableNode.ParentNode
		{
			get
			{
				// The untyped view projects each node to its untyped interface through
				// SelectNonNull, so a null typed node is not passed through as a value.
				return this.ParentNode.SelectNonNull((n) => { return n; });
			}
		}

		/// <summary>
		/// Gets a read-only collection of child nodes of this node, in document order.
		/// </summary>
		///
		public abstract ISelector<ISelectableNode<T>> ChildNodes
		{
			get;
		}

		ISelector<ISelectableNode> ISelectableNode.ChildNodes
		{
			get
			{
				return this.ChildNodes.Select((n) => { return n; });
			}
		}

		/// <summary>
		/// Gets a channel providing the preceding sibling node of this node.
		/// </summary> 
		/// 
		public abstract IChannel<ISelectableNode<T>> PreviousSibling
		{
			get;
		}

		IChannel<ISelectableNode> ISelectableNode.PreviousSibling
		{
			get
			{
				return this.PreviousSibling.SelectNonNull((n) => { return n; });
			}
		}

		/// <summary>
		/// Gets a channel providing the following sibling node of this node.
		/// </summary>
		/// 
		public abstract IChannel<ISelectableNode<T>> NextSibling
		{
			get;
		}

		IChannel<ISelectableNode> ISelectableNode.NextSibling
		{
			get
			{
				return this.NextSibling.SelectNonNull((n) => { return n; });
			}
		}

		private string DebugDisplay()
		{
			// Nodes without a value are shown as an empty string in the debugger.
			return this.Item.HasValue ? Convert.ToString(this.Item.Value) : "";
		}
	}
}
