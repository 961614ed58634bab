/*
 * Holds a node whose item is fixed at construction, while its parent, children and siblings come
 * from delegates called on every property read, so links reflect whatever the delegates return at
 * that moment. The constructor replaces null delegates with defaults.
 */
namespace Skybound.Selective.Hierarchy
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;

	/////////////////////////////////////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// Provides methods for constructing and navigating node structures.
	/// </summary>
	/// 
	public static partial class Node
	{
		/////////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Contains properties and methods for creating and managing a node object.
		/// </summary>
		///
		/// <typeparam name="T">
		/// The type of value contained in the node.
		/// </typeparam>
		/// 
		[DebuggerStepThrough]
		private sealed class AnonymousNode<T> : AbstractNode<T>
		{
			public AnonymousNode(Optional<T> item, Func<INode<T>> getParentNode, Func<IEnumerable<INode<T>>> getChildNodes, Func<INode<T>> getPreviousNode, Func<INode<T>> getNextNode)
			{
				this._Item = item;
				// A null parent delegate is replaced so that ParentNode returns null instead of
				// throwing.
				this._ParentNode = getParentNode ?? EmptyOptionFunction;
				// A null child delegate yields a fresh empty array on each read, so ChildNodes is
				// never null.
				this._ChildNodes = getChildNodes ?? (() => { return new INode<T>[0]; });
				this._PreviousSibling = getPreviousNode ?? EmptyOptionFunction;
				this._NextSibling = getNextNode ?? EmptyOptionFunction;
			}

			public override Optional<T> Item
			{
				get
				{
					return this._Item;
				}
			}
			public override INode<T> ParentNode
			{ 
				get 
				{
					// Nothing is cached, so two reads may return different node objects.
					return this._ParentNode();
				}
			}
			public override IEnumerable<INode<T>> ChildNodes
			{
				get
				{
					return this._ChildNodes();
				}
			}
			public override INode<T> PreviousSibling
			{
				get
				{
					return this._PreviousSibling();
				}
			}
			public override INode<T> NextSibling
			{
				get
				{
					return this._NextSibling();
				}
			}

			/// <summary>
			/// Returns null, not the EmptyNode singleton.
			/// </summary>
			private static readonly Func<INode<T>> EmptyOptionFunction = () => { return default(INode<T>); };

			private readonly Optional<T> _Item;
			private readonly Func<INode<T>> _ParentNode;
			private readonly Func<IEnumerable<INode<T>>> _ChildNodes;
			private readonly Func<INode<T>> _PreviousSibling;
			private readonly Func<INode<T>> _NextSibling;
		}
	}
}
