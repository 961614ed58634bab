/*
 * Lists the extra context a revision can carry, for example a replacement.
 */
namespace Skybound.Selective
{
    public enum RevisionHint
    {
        None,
        Replacement,
        Reorder,
    }
}
