/*
 * Build `ISelectableNode<T>` instances and compose navigation queries over them as extension
 * methods. Each query is assembled from `Selector` and `Channel` combinators over the node's
 * `ParentNode`, `ChildNodes` and sibling sources, and it returns a new selector or channel rather
 * than a collected list. The `...Nodes` methods yield nodes. The item-returning methods wrap those
 * same queries and flatten each node's `Optional` item through `ToSelector` or `ToChannel`. Node
 * instances come from two private classes: one holds the sources it is given, and the other is a
 * shared empty node for each `T`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Skybound.Selective.Hierarchy
{
    public static class SelectableNode
    {
        /// <summary>
        /// Any null source is swapped for an empty channel or selector in the constructor, so the
        /// node's properties never return null.
        /// </summary>
        public static ISelectableNode<T> Create<T>(Optional<T> item, IChannel<ISelectableNode<T>> getParentNode, ISelector<ISelectableNode<T>> getChildNodes, IChannel<ISelectableNode<T>> getPreviousSibling, IChannel<ISelectableNode<T>> getNextSibling)
        {
            return new AnonymousSelectableNode<T>(item, getParentNode, getChildNodes, getPreviousSibling, getNextSibling);
        }

        /// <summary>
        /// Passing null for every link gives a root with no parent, no children and no siblings.
        /// </summary>
        public static ISelectableNode<T> Single<T>(T value)
        {
            return new AnonymousSelectableNode<T>(Optional.Value(value), null, null, null, null);
        }

        [DebuggerStepThrough]
        public static ISelectableNode<T> Empty<T>()
        {
            return EmptySelectableNode<T>.Instance;
        }

        /// <summary>
        /// Lets a caller chain navigation on a possibly null node without a null check.
        /// </summary>
        public static ISelectableNode<T> EmptyIfNull<T>(this ISelectableNode<T> node)
        {
            return node ?? Empty<T>();
        }

        /// <summary>
        /// Maps each ancestor node to its item and flattens the results. The order follows
        /// `AncestorNodes`.
        /// </summary>
        public static ISelector<T> Ancestors<T>(this ISelectableNode<T> node)
        {
            return Selector.SelectMany(AncestorNodes(node), (ISelectableNode<T> s) => Selector.ToSelector(s.Item));
        }

        public static ISelector<ISelectableNode<T>> AncestorNodes<T>(this ISelectableNode<T> node)
        {
            if (node == null) throw new ArgumentNullException("node");
            // Skipping one element drops the node itself, which `AncestorNodesAndSelf` puts first.
            return Selector.Skip(AncestorNodesAndSelf(node), 1);
        }

        public static ISelector<T> AncestorsAndSelf<T>(this ISelectableNode<T> node)
        {
            return Selector.SelectMany(AncestorNodesAndSelf(node), (ISelectableNode<T> s) => Selector.ToSelector(s.Item));
        }

        public static ISelector<ISelectableNode<T>> AncestorNodesAndSelf<T>(this ISelectableNode<T> node)
        {
            if (node == null) throw new ArgumentNullException("node");
            // Puts the node first as a constant channel. Then it appends whatever
            // `SelectManyRecursive` produces starting at the parent and following each result's
            // `ParentNode`.
            return Selector.Concat(Selector.AsSelector(Channel.Invariant<ISelectableNode<T>>(node)), Selector.SelectManyRecursive(node.ParentNode, (ISelectableNode<T> n) => n.ParentNode));
        }

        /// <summary>
        /// Walks up from the parent. A node whose item value is a `T` returns an empty channel as
        /// its next step, which stops the climb there. The `as` cast gives null when the node is
        /// not an `ISelectableNode&lt;T&gt;`, and `SelectNonNull` filters those nulls out. Unlike
        /// the other queries, this one reads `node.ParentNode` without checking `node` for null
        /// first.
        /// </summary>
        public static IChannel<ISelectableNode<T>> FirstAncestorNodeOfType<T>(this ISelectableNode node)
        {
            return Channel.SelectNonNull(Channel.SelectRecursive(node.ParentNode, (ISelectableNode n) => n.Item.HasValue && n.Item.Value is T ? Channel.Empty<ISelectableNode>() : n.ParentNode), (ISelectableNode s) => s as ISelectableNode<T>);
        }

        /// <summary>
        /// Reduces the found ancestor node to its item value.
        /// </summary>
        public static IChannel<T> FirstAncestorOfType<T>(this ISelectableNode node)
        {
            return Channel.SelectMany(node.FirstAncestorNodeOfType<T>(), (ISelectableNode<T> s) => Channel.ToChannel(s.Item));
        }

        /// <summary>
        /// Compares item values with the default comparer, not node identity. It searches the
        /// descendant's ancestor items for the ancestor's item, or for `default(T)` when that item
        /// is empty. If either argument is null, the result is the constant `Channel.False`.
        /// </summary>
        public static IChannel<bool> IsAncestorOf<T>(this ISelectableNode<T> ancestor, ISelectableNode<T> descendant)
        {
            return ancestor != null && descendant != null ? Selector.Contains(descendant.Ancestors(), ancestor.Item.GetValueOrDefault(default(T)), null) : Channel.False;
        }

        public static ISelector<ISelectableNode<T>> DescendantNodes<T>(this ISelectableNode<T> node)
        {
            // The node itself comes first from `DescendantNodesAndSelf`, so skipping one leaves
            // only its descendants.
            return Selector.Skip(node.DescendantNodesAndSelf(), 1);
        }

        public static ISelector<ISelectableNode<T>> DescendantNodesAndSelf<T>(this ISelectableNode<T> node)
        {
            if (node == null) throw new ArgumentNullException("node");
            // Starts from the node as a constant selector and recurses through each node's
            // `ChildNodes`.
            return Selector.SelectManyRecursive(Selector.Invariant<ISelectableNode<T>>(node), (ISelectableNode<T> n) => n.ChildNodes);
        }

        public static ISelector<ISelectableNode<T>> DescendantNodes<T>(this ISelectableNode<T> node, Func<T, IChannel<bool>> predicate)
        {
            return Selector.Skip(node.DescendantNodesAndSelf(predicate), 1);
        }

        /// <summary>
        /// The starting node is always included. A node with an empty item contributes no children.
        /// Otherwise its children are reached by way of the selector built from the predicate's
        /// channel for that item.
        /// </summary>
        public static ISelector<ISelectableNode<T>> DescendantNodesAndSelf<T>(this ISelectableNode<T> node, Func<T, IChannel<bool>> predicate)
        {
            if (node == null) throw new ArgumentNullException("node");
            return Selector.SelectManyRecursive(Selector.Invariant<ISelectableNode<T>>(node), (ISelectableNode<T> n) => n.Item.HasValue ? Selector.SelectMany(Selector.AsSelector(predicate(n.Item.Value)), (bool b) => n.ChildNodes) : Selector.Empty<ISelectableNode<T>>());
        }

        public static ISelector<T> Descendants<T>(this ISelectableNode<T> node)
        {
            return Selector.SelectMany(node.DescendantNodes(), (ISelectableNode<T> s) => Selector.ToSelector(s.Item));
        }

        public static ISelector<T> DescendantsAndSelf<T>(this ISelectableNode<T> node)
        {
            return Selector.SelectMany(node.DescendantNodesAndSelf(), (ISelectableNode<T> s) => Selector.ToSelector(s.Item));
        }

        public static ISelector<T> Descendants<T>(this ISelectableNode<T> node, Func<T, IChannel<bool>> predicate)
        {
            return Selector.SelectMany(node.DescendantNodes(predicate), (ISelectableNode<T> s) => Selector.ToSelector(s.Item));
        }

        public static ISelector<T> DescendantsAndSelf<T>(this ISelectableNode<T> node, Func<T, IChannel<bool>> predicate)
        {
            return Selector.SelectMany(node.DescendantNodesAndSelf(predicate), (ISelectableNode<T> s) => Selector.ToSelector(s.Item));
        }

        public static IChannel<bool> IsDescendantOf<T>(this ISelectableNode<T> descendant, ISelectableNode<T> ancestor)
        {
            // Swaps the arguments and defers to `IsAncestorOf`, so it has the same null handling
            // and compares by value.
            return ancestor.IsAncestorOf(descendant);
        }

        public static ISelector<ISelectableNode<T>> PreceedingSiblingNodes<T>(this ISelectableNode<T> node)
        {
            if (node == null) throw new ArgumentNullException("node");
            // Starts with the node and repeatedly follows `PreviousSibling`, so the results run
            // nearest first. The skip removes the starting node.
            return Selector.Skip(Selector.SelectManyRecursive(Channel.Invariant<ISelectableNode<T>>(node), (ISelectableNode<T> n) => n.PreviousSibling), 1);
        }

        public static ISelector<ISelectableNode<T>> FollowingSiblingNodes<T>(this ISelectableNode<T> node)
        {
            if (node == null) throw new ArgumentNullException("node");
            // Same walk as the preceding-siblings query, but it follows `NextSibling` instead.
            return Selector.Skip(Selector.SelectManyRecursive(Channel.Invariant<ISelectableNode<T>>(node), (ISelectableNode<T> n) => n.NextSibling), 1);
        }

        public static ISelector<ISelectableNode<T>> SiblingNodes<T>(this ISelectableNode<T> node)
        {
            if (node == null) throw new ArgumentNullException("node");
            // Preceding siblings arrive nearest first, so they are reversed before the following
            // siblings are appended. Both halves skip the node itself, so it never appears in the
            // result.
            return Selector.Concat(Selector.Reverse(node.PreceedingSiblingNodes()), node.FollowingSiblingNodes());
        }

        public static ISelector<T> PreceedingSiblings<T>(this ISelectableNode<T> node)
        {
            if (node == null) throw new ArgumentNullException("node");
            return Selector.SelectMany(node.PreceedingSiblingNodes(), (ISelectableNode<T> s) => Selector.ToSelector(s.Item));
        }

        public static ISelector<T> FollowingSiblings<T>(this ISelectableNode<T> node)
        {
            if (node == null) throw new ArgumentNullException("node");
            return Selector.SelectMany(node.FollowingSiblingNodes(), (ISelectableNode<T> s) => Selector.ToSelector(s.Item));
        }

        public static ISelector<T> Siblings<T>(this ISelectableNode<T> node)
        {
            if (node == null) throw new ArgumentNullException("node");
            // Same ordering as `SiblingNodes`, but it works on item values instead of nodes.
            return Selector.Concat(Selector.Reverse(node.PreceedingSiblings()), node.FollowingSiblings());
        }

        /// <summary>
        /// Unlike the other item queries, this one does not throw `ArgumentNullException` for a
        /// null node.
        /// </summary>
        public static ISelector<T> ChildItems<T>(this ISelectableNode<T> node)
        {
            return Selector.SelectMany(node.ChildNodes, (ISelectableNode<T> s) => Selector.ToSelector(s.Item));
        }

        /// <summary>
        /// Holds the five values handed to `Create` and returns them unchanged. Null links become
        /// empty sources, so navigating from this node simply ends instead of failing.
        /// </summary>
        [DebuggerStepThrough]
        private sealed class AnonymousSelectableNode<T> : AbstractSelectableNode<T>
        {
            private readonly Optional<T> _Item;
            /// <summary>
            /// The navigation sources are resolved once in the constructor, and every property read
            /// returns the same stored object.
            /// </summary>
            private readonly IChannel<ISelectableNode<T>> _ParentNode;
            private readonly ISelector<ISelectableNode<T>> _ChildNodes;
            private readonly IChannel<ISelectableNode<T>> _PreviousNode;
            private readonly IChannel<ISelectableNode<T>> _NextNode;

            public AnonymousSelectableNode(Optional<T> item, IChannel<ISelectableNode<T>> getParentNode, ISelector<ISelectableNode<T>> getChildNodes, IChannel<ISelectableNode<T>> getPreviousNode, IChannel<ISelectableNode<T>> getNextNode)
            {
                _Item = item;
                _ParentNode = getParentNode ?? Channel.Empty<ISelectableNode<T>>();
                _ChildNodes = getChildNodes ?? Selector.Empty<ISelectableNode<T>>();
                _PreviousNode = getPreviousNode ?? Channel.Empty<ISelectableNode<T>>();
                _NextNode = getNextNode ?? Channel.Empty<ISelectableNode<T>>();
            }

            public override Optional<T> Item
            {
                get { return _Item; }
            }

            public override IChannel<ISelectableNode<T>> ParentNode
            {
                get { return _ParentNode; }
            }

            public override ISelector<ISelectableNode<T>> ChildNodes
            {
                get { return _ChildNodes; }
            }

            public override IChannel<ISelectableNode<T>> PreviousSibling
            {
                get { return _PreviousNode; }
            }

            public override IChannel<ISelectableNode<T>> NextSibling
            {
                get { return _NextNode; }
            }
        }

        /// <summary>
        /// A node with no item and no links. Each navigation property returns a fresh empty channel
        /// or selector.
        /// </summary>
        [DebuggerStepThrough]
        private sealed class EmptySelectableNode<T> : AbstractSelectableNode<T>
        {
            /// <summary>
            /// One shared instance exists per closed type `T`. `Empty&lt;T&gt;` returns it.
            /// </summary>
            public static readonly EmptySelectableNode<T> Instance = new EmptySelectableNode<T>();

            public override Optional<T> Item
            {
                get { return Optional<T>.Empty; }
            }

            public override IChannel<ISelectableNode<T>> ParentNode
            {
                get { return Channel.Empty<ISelectableNode<T>>(); }
            }

            public override ISelector<ISelectableNode<T>> ChildNodes
            {
                get { return Selector.Empty<ISelectableNode<T>>(); }
            }

            public override IChannel<ISelectableNode<T>> PreviousSibling
            {
                get { return Channel.Empty<ISelectableNode<T>>(); }
            }

            public override IChannel<ISelectableNode<T>> NextSibling
            {
                get { return Channel.Empty<ISelectableNode<T>>(); }
            }
        }
    }
}
