/*
 * Describe a tree node that exposes an optional item and direct links to its parent, children and
 * siblings. The generic form re-declares each member with `new`, so callers holding an `INode<T>`
 * get typed results and never have to cast.
 */
using System.Collections.Generic;

namespace Skybound.Selective.Hierarchy
{
    public interface INode
    {
        Optional<object> Item
        {
            get;
        }

        INode ParentNode
        {
            get;
        }

        IEnumerable<INode> ChildNodes
        {
            get;
        }

        INode PreviousSibling
        {
            get;
        }

        INode NextSibling
        {
            get;
        }
    }

    public interface INode<T> : INode
    {
        /// <summary>
        /// Hides the untyped `Item`, so an implementation must supply both forms.
        /// </summary>
        new Optional<T> Item
        {
            get;
        }

        new INode<T> ParentNode
        {
            get;
        }

        new IEnumerable<INode<T>> ChildNodes
        {
            get;
        }

        new INode<T> PreviousSibling
        {
            get;
        }

        new INode<T> NextSibling
        {
            get;
        }
    }
}
