namespace Skybound.Selective.Hierarchy
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	//////////////////////////////////////////////////////////////////////////////////////////////////////// 
	/// <summary>
	/// Provides methods for constructing and navigating node structures.
	/// </summary>
	/// 
	public static partial class Node
	{
		/// <summary>
		/// Returns a new node that uses the specified selector functions to determine the parent node, 
		/// child nodes, and preceding and trailing siblings.
		/// </summary>
		/// 
		/// <param name="item"></param> 
		/// <param name="getParentNode"></param>
		/// <param name="getChildNodes"></param> 
		/// <param name="getPreviousNode"></param> 
		/// <param name="getNextNode"></param> 
		/// 
		/// <typeparam name="T"> 
		/// The type of item contained within a <see cref="INode{T}"/> object. 
		/// </typeparam>
		///
		public static INode<T> Create<T>(Optional<T> item, Func<INode<T>> getParentNode, Func<IEnumerable<INode<T>>> getChildNodes, Func<INode<T>> getPreviousNode, Func<INode<T>> getNextNode)
		{ 
			// The selectors are stored unchanged; any that is null is replaced inside the node so
			// that it yields no node or no children instead of throwing.
			return new AnonymousNode<T>(item, getParentNode, getChildNodes, getPreviousNode, getNextNode);
		}

		/// <summary>
		/// Returns a new node that uses the specified selector functions to determine the parent node, 
		/// child nodes, and preceding and trailing siblings.
		/// </summary>
		/// 
		/// <param name="item"></param>
		/// <param name="getParent"></param>
		/// <param name="getChildren"></param>
		/// <param name="createNode"></param>
		/// 
		/// <typeparam name="T"> 
		/// The type of item contained within a <see cref="INode{T}"/> object. 
		/// </typeparam>
		///
		public static INode<T> Create<T>(T item, Func<T> getParent, Func<IEnumerable<T>> getChildren, Func<T, INode<T>> createNode)
		{
			if (getParent == null) { throw new ArgumentNullException(nameof(getParent)); }
			if (getChildren == null) { throw new ArgumentNullException(nameof(getChildren)); }
			if (createNode == null) { throw new ArgumentNullException(nameof(createNode)); }

			// Every navigation lambda is evaluated on each access and nothing is cached, so a node
			// always reflects the current state reported by getParent and getChildren, and
			// repeated access repeats the work.
			return new AnonymousNode<T>(Optional.Value(item), () =>
				{
					return createNode(getParent());

				},
				() =>
				{
					return getChildren().Select(createNode);

				},
				() =>
				{
					// The previous sibling is found by rebuilding the parent node and scanning its
					// children for the first one whose value equals item; with duplicate values
					// the first match wins, so a later duplicate reports the sibling before the
					// earlier one.
					var previous = Node.Empty<T>();

					foreach (var sibling in createNode(getParent()).ChildNodes)
					{
						if (Object.Equals(sibling.GetValueOrDefault(), item))
						{
							// When item is the first child, previous still holds the empty node,
							// so the caller gets an empty node rather than null.
							return previous;
						}

						previous = sibling;
					}

					// Reached when item is not among the parent's children, for example when it
					// has been removed; the result is the empty node, not null.
					return Node.Empty<T>();
				},

				() =>
				{
					// Set once item is found, so the loop returns the child that comes directly
					// after it; the last child falls through to the empty node.
					bool reading = false;

					foreach (var sibling in createNode(getParent()).ChildNodes)
					{
						if (reading) { return sibling; }

						// Matching uses Object.Equals on values, so a null item matches the first
						// child whose value is null or that has no value.
						if (Object.Equals(sibling.GetValueOrDefault(), item))
						{
							reading = true;
						}
					}

					return Node.Empty<T>();
				});
		}

		/// <summary>
		/// Creates a node with a known value and no other connections to the structure.
		/// </summary>
		///
		/// <param name="value"></param>
		///
		/// <typeparam name="T">
		/// The type of value contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// A new node with a known value.
		/// </returns>
		///
		public static INode<T> Single<T>(T value)
		{ 
			// Passing null selectors makes the AnonymousNode constructor substitute defaults: no
			// parent, no siblings, and an empty child list.
			return new AnonymousNode<T>(Optional.Value(value), null, null, null, null);
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets an empty node of the specified type.
		/// </summary>
		/// 
		/// <typeparam name="T">
		/// The type of node value.
		/// </typeparam>
		///
		[DebuggerStepThrough]
		public static INode<T> Empty<T>()
		{
			// One shared instance per T; callers may compare against it by reference.
			return EmptyNode<T>.Instance;
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Creates a new node that converts the value of the specified node to the specified type.
		/// </summary>
		///
		/// <param name="node">
		/// The node to wrap.
		/// </param>
		///
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		/// <returns>
		/// A new node that wraps the specified node.
		/// </returns>
		///
		public static INode<T> CastNode<T>(this INode node)
		{
			// A null node maps to null rather than an empty node, which lets the recursive
			// wrappers below pass through a missing parent or sibling unchanged.
			if (node == null)
			{
				return null;
			}

			// Wrapping is lazy: each navigation lambda casts the neighbouring node only when it is
			// asked for, so a conversion failure in Cast appears at that point rather than here.
			return Node.Create(node.Item.Cast<T>(),
				() =>
				{
					return node.ParentNode.CastNode<T>();

				},
				() =>
				{
					return from s in node.ChildNodes select s.CastNode<T>();

				},
				() =>
				{
					return node.PreviousSibling.CastNode<T>();

				},
				() =>
				{
					return node.NextSibling.CastNode<T>();

				});
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Creates a new node that converts the value of the specified node to the specified type.
		/// </summary>
		///
		/// <param name="node">
		/// The node to wrap.
		/// </param>
		///
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		/// <returns>
		/// A new node that wraps the specified node.
		/// </returns>
		///
		public static INode<T> OfNodeType<T>(this INode node)
		{
			if (node == null)
			{
				return null;
			}

			// Same shape as CastNode, but the item goes through OfType, so a value that is not a T
			// leaves the node without a value while its neighbours stay reachable.
			return Node.Create(node.Item.OfType<T>(),
				() =>
				{
					return node.ParentNode.OfNodeType<T>();

				},
				() =>
				{
					return from s in node.ChildNodes select s.OfNodeType<T>();

				},
				() =>
				{
					return node.PreviousSibling.OfNodeType<T>();

				},
				() =>
				{
					return node.NextSibling.OfNodeType<T>();

				});
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Returns the specified node, or an empty node if it is null.
		/// </summary>
		///
		/// <param name="node">
		/// The node to check.
		/// </param>
		///
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		public static INode<T> EmptyIfNull<T>(this INode<T> node)
		{
			return node ?? Node.Empty<T>();
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets a collection of the item values contained by the ancestors of the specified node. 
		/// </summary>
		///
		/// <returns>
		/// A collection of the item values contained by the ancestors of the current node. 
		/// </returns>
		///
		/// <param name="node">
		/// The node to process.
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		public static IEnumerable<T> Ancestors<T>(this INode<T> node) 
		{
			// Nodes without a value produce default(T) here, unlike Descendants, which drops them.
			return from s in AncestorNodes(node) select s.GetValueOrDefault();
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets a collection of the nodes representing the ancestors of the specified node. 
		/// </summary>
		/// 
		/// <returns>
		/// A collection of the ancestors of the current <see cref="INode{T}"/>. 
		/// </returns>
		///
		/// <param name="node">
		/// The specified node 
		/// </param> 
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception> 
		///
		public static IEnumerable<INode<T>> AncestorNodes<T>(this INode<T> node)
		{
			if (node == null)
			{
				throw new ArgumentNullException(nameof(node));
			}
			// The first element yielded is the node itself, so it is skipped.
			return node.AncestorNodesAndSelf().Skip(1);
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets a collection of the item values contained by the current node and its ancestors. 
		/// </summary>
		///
		/// <returns>
		/// A collection of the item values contained by the current node and its ancestors. 
		/// </returns>
		///
		/// <param name="node">
		/// The node to process.
		/// </param>  
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		public static IEnumerable<T> AncestorsAndSelf<T>(this INode<T> node)
		{ 
			return from s in node.AncestorNodesAndSelf() select s.GetValueOrDefault();
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets a collection of nodes containing all nodes of the current node and its respective ancestors.
		/// </summary>
		/// 
		/// <returns>
		/// A collection of nodes containing all ancestor nodes of the current node.
		/// </returns>
		///
		/// <param name="node">
		/// The node to process.
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		public static IEnumerable<INode<T>> AncestorNodesAndSelf<T>(this INode<T> node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			// Climbing stops at the first parent that is null or has no value; the empty node has
			// no value, which ends the walk at a root whose parent is the empty node.
			return EnumerableEx.CreateRecursive(node, (INode<T> n) => { return (n != null && n.Item.HasValue); }, (INode<T> n) => { return n.ParentNode; });
		}

		public static INode<T> FirstAncestorNodeOfType<T>(this INode node)
		{
			// Skip(1) leaves out the starting node itself; the search runs from the nearest parent
			// upward and stops at the first parent without a value.
			return EnumerableEx.CreateRecursive(node, n => (n != null && n.Item.HasValue), n => n.ParentNode)
				.Skip(1).FirstOrDefault(n => (n.Item.HasValue && n.Item.Value is T)).CastNode<T>();
		}

		public static T FirstAncestorOfType<T>(this INode node)
		{
			return node.FirstAncestorNodeOfType<T>().GetValueOrDefault();
		}

		public static INode<T> LastAncestorNodeOfType<T>(this INode node)
		{
			// Takes the match furthest from the node, that is the one closest to the root within
			// the chain that still has values.
			return EnumerableEx.CreateRecursive(node, n => (n != null && n.Item.HasValue), n => n.ParentNode)
				.Skip(1).LastOrDefault(n => (n.Item.HasValue && n.Item.Value is T)).CastNode<T>();
		}

		public static T LastAncestorOfType<T>(this INode node)
		{
			return node.LastAncestorNodeOfType<T>().GetValueOrDefault();
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets a value indicating whether the specified node is a verified ancestor of a descendant node.
		/// </summary>
		///
		/// <returns>
		/// true if the specified node is a verified ancestor of a descendant node; false, otherwise.
		/// </returns>
		///
		/// <param name="node">
		/// The node to process.
		/// </param>
		///
		/// <param name="descendant">
		/// The node to evaluate against the ancestor.
		/// </param>  
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		public static bool IsAncestorOf<T>(this INode<T> node, INode<T> descendant)
		{
			// Matching is by item value through the descendant's ancestor values, not by node
			// reference, so an unrelated node holding an equal value also counts.
			return (node != null && descendant != null && descendant.Ancestors().Contains(node.Item.GetValueOrDefault()));
		}

		/// <summary>
		/// Gets a collection of descendant nodes of the specified node, in document order. 
		/// Only the specified node is evaluated.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of <see cref="INode{T}"/> objects.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception>
		/// 
		/// <remarks>
		/// 
		/// This method is equivalent to the descendant::node() axes in XPath.
		/// 
		/// </remarks>
		/// 
		public static IEnumerable<INode<T>> DescendantNodes<T>(this INode<T> node)
		{
			// The always-true predicate makes the walk enter every child list; Skip(1) drops the
			// starting node.
			return node.DescendantNodesAndSelf((T t) => { return true; }).Skip(1);
		}

		/// <summary>
		/// Gets a collection of descendant nodes, in document order, of the specified node. Only nodes
		/// that have an item value of non-null will be emitted.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of <see cref="INode{T}"/> objects.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception>
		/// 
		/// <remarks>
		/// 
		/// This method is equivalent to the descendant-or-self::node() axes in XPath.
		/// 
		/// </remarks>
		/// 
		public static IEnumerable<INode<T>> DescendantNodesAndSelf<T>(this INode<T> node)
		{
			return node.DescendantNodesAndSelf((T t) => { return true; });
		}

		/// <summary>
		/// Gets a collection of child nodes, and their descendants, of the specified node, in document order. 
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <param name="predicate">
		/// A function that must validate the item value of a node before it and it's descendants are emitted.
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of <see cref="INode{T}"/> objects. 
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// -or-
		/// 
		/// The <paramref name="predicate"/> parameter was null.
		/// 
		/// </exception>
		/// 
		public static IEnumerable<INode<T>> DescendantNodes<T>(this INode<T> node, Func<T, bool> predicate)
		{
			// The predicate decides only whether a node's children are entered; a node that fails
			// it is still emitted, it just contributes no descendants.
			return node.DescendantNodesAndSelf(predicate).Skip(1);
		}

		/// <summary>
		/// Gets a collection of child nodes, in document order, of the specified node. Only nodes
		/// that have an item value of non-null will be emitted.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <param name="predicate">
		/// A function that must validate the item value of a node before it and it's descendants are emitted.
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of <see cref="INode{T}"/> objects.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// -or-
		/// 
		/// The <paramref name="predicate"/> parameter was null.
		/// 
		/// </exception>
		/// 
		/// <remarks>
		/// 
		/// This method is equivalent to the descendant-or-self::node() axes in XPath.
		/// 
		/// </remarks>
		/// 
		public static IEnumerable<INode<T>> DescendantNodesAndSelf<T>(this INode<T> node, Func<T, bool> predicate)
		{ 
			if (node == null)
			{
				throw new ArgumentNullException(nameof(node));
			}
			if (predicate == null)
			{
				throw new ArgumentNullException(nameof(predicate));
			}

			// The starting node is emitted first and its children always, whatever the predicate
			// says; the predicate applies only from the children downward.
			return new[] { node }.Concat(node.ChildNodes.SelectRecursive((n) =>
				{
					// A node without a value makes Select yield no value, so
					// GetValueOrDefault(false) treats it as failing and its children are not
					// entered.
					return n.Item.Select(predicate).GetValueOrDefault(false) ? n.ChildNodes : Enumerable.Empty<INode<T>>();
				}));
		}

		/// <summary>
		/// Converts the specified node enumerable to an enumerable of item values.
		/// </summary>
		/// 
		/// <param name="nodeEnumerable">
		/// The collection of nodes to convert.
		/// </param>
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns> 
		/// An <see cref="IEnumerable{T}"/> collection of value objects.
		/// </returns>
		/// 
		private static IEnumerable<T> ToValueEnumerable<T>(this IEnumerable<INode<T>> nodeEnumerable)
		{
			// Nodes without a value are dropped rather than mapped to default(T), so the result
			// may be shorter than the node sequence.
			return nodeEnumerable.SelectMany((s) => s.Item.HasValue ? new[] { s.Item.Value } : new T[0]);
		}

		/// <summary>
		/// Gets a collection of the node item values contained by the descendants of the current node.
		/// Only the specified node is evaluated.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of node item value objects in document order.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception>
		/// 
		public static IEnumerable<T> Descendants<T>(this INode<T> node)
		{
			return node.DescendantNodes().ToValueEnumerable();
		}

		/// <summary>
		/// Gets a collection of node item values contained by the descendants of the current node. 
		/// Only the specified node is evaluated.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of node item value objects in document order.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception>
		/// 
		public static IEnumerable<T> DescendantsAndSelf<T>(this INode<T> node)
		{
			return node.DescendantNodesAndSelf().ToValueEnumerable();
		}

		/// <summary>
		/// Gets a collection of filtered node item values contained by the descendants of the current node. 
		/// Only the specified node is evaluated.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// <param name="predicate"> 
		/// A function that must validate the item value of a node before it and it's descendants are emitted. 
		/// </param> 
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of node item value objects in document order.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// The <paramref name="predicate"/> parameter was null.
		/// 
		/// </exception>
		/// 
		public static IEnumerable<T> Descendants<T>(this INode<T> node, Func<T, bool> predicate)
		{
			return node.DescendantNodes(predicate).ToValueEnumerable();
		}

		/// <summary>
		/// Gets a collection of descendant node item values of the current node, in document order. 
		/// Only nodes that have an item value of non-null will be emitted.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// <param name="predicate"> 
		/// A function that must validate the item value of a node before it and it's descendants are emitted. 
		/// </param> 
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of <see cref="INode{T}"/> objects.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// The <paramref name="predicate"/> parameter was null.
		/// 
		/// </exception>
		/// 
		public static IEnumerable<T> DescendantsAndSelf<T>(this INode<T> node, Func<T, bool> predicate)
		{
			return node.DescendantNodesAndSelf(predicate).ToValueEnumerable();
		}

		/// <summary>
		/// Gets a value indicating whether the specified node is a verified descendant of an ancestor node.
		/// </summary>
		/// 
		/// <returns>
		/// true if the specified node is a verified ancestor of a descendant node; false, otherwise.
		/// </returns>
		/// 
		/// <param name="node">
		/// The specified node.
		/// </param>
		/// 
		/// <param name="ancestor">
		/// The item value of the node to evaluate against a descendant's ancestors.
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <remarks>
		/// 
		/// ANCESTOR OBJECTS SHOULD ALWAYS BE VERIFIED FIRST. A descendant object may have diverged from the hierarchy,
		/// but the functionality of the parent node has been compromised in a way that cannot be detected directly.
		/// 
		/// If the descendant has diverged from the hierarchy, it is possible for that object to reference itself,
		/// or other objects that have diverged from the hierarchy, as an ancestor.
		/// 
		/// Even if this method returns false, it is possible for a node to still be contained within the hierarchy of
		/// an existing ancestor node.
		/// 
		/// </remarks>
		///
		public static bool IsDescendantOf<T>(this INode<T> node, T ancestor)
		{
			// A null ancestor always yields false. A null node is passed to Ancestors and so
			// reaches the ArgumentNullException in AncestorNodes once the result is enumerated.
			return (ancestor != null && node.Ancestors().Contains(ancestor));
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets a collection of preceding nodes of the specified node, in reverse document order. Only nodes
		/// that have an item value of non-null will be emitted.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of <see cref="INode{T}"/> objects.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception>
		/// 
		/// <remarks>
		/// 
		/// This method is equivalent to the preceding-sibling::* axes in XPath.
		/// 
		/// </remarks>
		/// 
		public static IEnumerable<INode<T>> PreceedingSiblingNodes<T>(this INode<T> node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			// The walk stops at the first sibling that is null or has no value, so the empty node
			// returned after the first child ends the sequence.
			return EnumerableEx.CreateRecursive(node, (n) => { return (n != null && n.Item.HasValue); }, n => n.PreviousSibling).Skip(1);
		}

		/// <summary>
		/// Gets a collection of following nodes of the specified node, in document order. Only nodes
		/// that have an item value of non-null will be emitted.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of <see cref="INode{T}"/> objects.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception>
		/// 
		/// <remarks>
		/// 
		/// This method is equivalent to the following-sibling::* axes in XPath.
		/// 
		/// </remarks>
		/// 
		public static IEnumerable<INode<T>> FollowingSiblingNodes<T>(this INode<T> node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			return EnumerableEx.CreateRecursive(node, (n) => { return (n != null && n.Item.HasValue); }, n => n.NextSibling).Skip(1);
		}

		/// <summary>
		/// Gets a collection of node item values of the specified node, both preceding and following.
		/// Only nodes that have an item value of non-null will be emitted.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item values contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of <see cref="INode{T}"/> objects.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception>
		/// 
		public static IEnumerable<INode<T>> SiblingNodes<T>(this INode<T> node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			// The preceding siblings arrive nearest first, so they are reversed to put the whole
			// result in document order with the node itself left out.
			return node.PreceedingSiblingNodes().Reverse().Concat(node.FollowingSiblingNodes());
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets a collection of the preceding node item values, in reverse document order. Only nodes that have
		/// an item value are emitted.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item values contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of item value objects.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception>
		///
		public static IEnumerable<T> PreceedingSiblings<T>(this INode<T> node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			return node.PreceedingSiblingNodes().ToValueEnumerable();
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets a collection of the following node item values, in document order. Only nodes that have
		/// an item value are emitted.
		/// </summary>
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node. 
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of node item values contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		/// 
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of item value objects.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception>
		/// 
		public static IEnumerable<T> FollowingSiblings<T>(this INode<T> node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			return node.FollowingSiblingNodes().ToValueEnumerable();
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Gets a collection of the node item values that are siblings of the specified node, both
		/// following and preceding.
		/// </summary> 
		/// 
		/// <param name="node">
		/// The current <see cref="INode{T}"/> node.  
		/// </param>
		///
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> collection of <see cref="INode{T}"/> objects.
		/// </returns>
		///
		/// <exception cref="ArgumentNullException">
		/// 
		/// The <paramref name="node"/> parameter was null.
		/// 
		/// </exception>
		///
		public static IEnumerable<T> Siblings<T>(this INode<T> node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			// Reversed for the same reason as SiblingNodes, so the values come out in document
			// order.
			return node.PreceedingSiblings().Reverse().Concat(node.FollowingSiblings());
		}

		/// <summary>
		/// Gets a collection of the node item values contained by the child nodes of the current node. 
		/// </summary> 
		/// 
		/// <returns>
		/// A collection of the item values contained by the child nodes of the current node, in
		/// document order.
		/// </returns>
		///
		/// <param name="node">
		/// The node to process.
		/// </param> 
		/// 
		/// <typeparam name="T">
		/// The type of node item contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		public static IEnumerable<T> ChildItems<T>(this INode<T> node)
		{
			return node.ChildNodes.ToValueEnumerable();
		}

		/// <summary>
		/// Returns a default value if the node is null.
		/// </summary>
		///
		/// <param name="node"> 
		/// The node to check for null.
		/// </param>
		/// 
		/// <typeparam name="T">
		/// The type of value contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		/// <returns> 
		/// Returns default(T) if the node is null; otherwise current node item value.
		/// </returns>
		///
		public static T GetValueOrDefault<T>(this INode<T> node)
		{ 
			return (node != null) ? node.Item.GetValueOrDefault() : default(T);
		}

		/// <summary>
		/// Returns a default value if the node is null.
		/// </summary>
		///
		/// <param name="node"> 
		/// The node to check for null.
		/// </param>
		///
		/// <param name="defaultValue">
		/// The default value to return if the node is null.
		/// </param>
		///
		/// <typeparam name="T">
		/// The type of value contained within a <see cref="INode{T}"/> object.
		/// </typeparam>
		///
		/// <returns>
		/// Return defaultValue if the node is null; otherwise current node item value.
		/// </returns>
		///
		public static T GetValueOrDefault<T>(this INode<T> node, T defaultValue)
		{ 
			return (node != null) ? node.Item.GetValueOrDefault(defaultValue) : defaultValue;
		}

		/// <summary>
		/// Repairs the linked list structure between the previous and next sibling objects 
		/// when an item has been added, inserted or removed. 
		/// </summary>
		///
		/// <param name="source">
		/// The existing collection of items used to create links between nodes.
		/// </param>
		/// <param name="setNext"> 
		/// Assigns the next sibling object to repair. 
		/// </param>
		/// <param name="setPrevious">
		/// Assigns the previous sibling object to repair. 
		/// </param>
		/// <param name="revision"> 
		/// The revision applied to source to use when evaluating the links between the next and previous objects.
		/// </param>
		///
		/// <typeparam name="T"> 
		/// The type of item contained within a <see cref="IReadOnlyList{T}"/> object.
		/// </typeparam>
		///
		public static void ReviseLinkedList<T>(IReadOnlyList<T> source, Action<T, T> setNext, Action<T, T> setPrevious, Revision<T> revision)
		{
			if (source == null) { throw new ArgumentNullException(nameof(source)); }
			if (setNext == null) { throw new ArgumentNullException(nameof(setNext)); }
			if (setPrevious == null) { throw new ArgumentNullException(nameof(setPrevious)); }

			// For Remove, source already excludes the item: Index now holds the element that
			// followed it and Index - 1 the one that preceded it. With [a, c] after removing b at
			// index 1, a's next becomes c and c's previous becomes a.
			if (revision.Operation == RevisionOperation.Remove)
			{
				// The removed item is detached completely so it no longer points back into the
				// list.
				setNext(revision.Item, default(T));
				setPrevious(revision.Item, default(T));

				// When the removed item was last, Index equals Count and the previous element's
				// next is cleared.
				if (revision.Index > 0) { setNext(source[revision.Index - 1], revision.Index >= source.Count ? default(T) : source[revision.Index]); }
				if (revision.Index < source.Count) { setPrevious(source[revision.Index], revision.Index <= 0 ? default(T) : source[revision.Index - 1]); }
			}
			else if (revision.Operation == RevisionOperation.Insert)
			{
				// For Add, source already contains the item at Index. Inserting b at 1 into [a, c]
				// gives [a, b, c]: b.next = c, b.prev = a, a.next = b, c.prev = b. Other
				// operations leave every link unchanged.
				if (revision.Index < (source.Count - 1)) { setNext(revision.Item, source[revision.Index + 1]); }
				if (revision.Index > 0) { setPrevious(revision.Item, source[revision.Index - 1]); }
				// The bounds checks mean an item added at either end receives links only on the
				// side that has a neighbour.
				if (revision.Index > 0) { setNext(source[revision.Index - 1], revision.Item); }
				if (revision.Index < (source.Count - 1)) { setPrevious(source[revision.Index + 1], revision.Item); }
			}
		}
	}
}
