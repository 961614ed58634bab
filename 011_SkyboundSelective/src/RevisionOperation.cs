/*
 * Lists the two revision kinds: inserting an item or removing one.
 */
namespace Skybound.Selective
{
    public enum RevisionOperation
    {
        Insert,
        Remove,
    }
}
