/*
 * Declares an enumerator of revisions, each carrying an index, operation and hint.
 */
namespace Skybound.Selective
{
    public interface IRevisionEnumerator<out T> : ICancellable
    {
        bool MoveNext();

        T GetRevision(out int index, out RevisionOperation operation, out RevisionHint hint);
    }
}
