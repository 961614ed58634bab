namespace Skybound.Selective.Hierarchy
{
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	/////////////////////////////////////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// Provides methods for constructing and navigating node structures.
	/// </summary>
	/// 
	public static partial class Node
	{
		/////////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Contains properties and methods for creating and managing an empty node object.
		/// </summary>
		///
		/// <typeparam name="T">
		/// The type of value contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		[DebuggerStepThrough]
		private sealed class EmptyNode<T> : AbstractNode<T>
		{
			/// <summary>
			/// EmptyNode's parent and siblings return this same instance, so code that keeps
			/// following links without checking Item.HasValue never meets null and never ends.
			/// </summary>
			public static readonly EmptyNode<T> Instance = new EmptyNode<T>();

			public override Optional<T> Item
			{
				get
				{
					// Having no value is what the traversal methods use to recognise this node and
					// stop.
					return Optional<T>.Empty;
				}
			}
			public override INode<T> ParentNode
			{
				get
				{
					return EmptyNode<T>.Instance;
				}
			}
			public override IEnumerable<INode<T>> ChildNodes
			{
				get
				{
					return Enumerable.Empty<INode<T>>();
				}
			}
			public override INode<T> PreviousSibling
			{
				get
				{
					return EmptyNode<T>.Instance;
				}
			}
			public override INode<T> NextSibling
			{
				get
				{
					return EmptyNode<T>.Instance;
				}
			}
		}
	}
}
