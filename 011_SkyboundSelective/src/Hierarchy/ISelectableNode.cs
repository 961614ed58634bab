/*
 * Mirror the node contract, but return each link as a subscribable source rather than a direct
 * reference. A parent or sibling comes back as an `IChannel`, and the children come back as an
 * `ISelector` of revisions.
 */
namespace Skybound.Selective.Hierarchy
{
    public interface ISelectableNode
    {
        Optional<object> Item
        {
            get;
        }

        IChannel<ISelectableNode> ParentNode
        {
            get;
        }

        ISelector<ISelectableNode> ChildNodes
        {
            get;
        }

        IChannel<ISelectableNode> PreviousSibling
        {
            get;
        }

        IChannel<ISelectableNode> NextSibling
        {
            get;
        }
    }

    /// <summary>
    /// Typed variant whose navigation members hide the untyped ones by re-declaring them with
    /// `new`.
    /// </summary>
    public interface ISelectableNode<T> : ISelectableNode
    {
        new Optional<T> Item
        {
            get;
        }

        new IChannel<ISelectableNode<T>> ParentNode
        {
            get;
        }

        new ISelector<ISelectableNode<T>> ChildNodes
        {
            get;
        }

        new IChannel<ISelectableNode<T>> PreviousSibling
        {
            get;
        }

        new IChannel<ISelectableNode<T>> NextSibling
        {
            get;
        }
    }
}
