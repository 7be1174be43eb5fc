/*
 * A typed wrapper that binds one collection name to the shared DocumentDatabase and forwards every
 * call with that name. Subclasses supply the storage id through GetId. SaveAsync is virtual so a
 * subclass can act after a save.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// One named collection of the document database, holding documents of one type.
/// </summary>
public abstract class DocumentCollection<T> where T : class
{
    private readonly DocumentDatabase _database;
    private readonly string _collectionName;

    protected DocumentCollection(DocumentDatabase database, string collectionName)
    {
        _database = database;
        _collectionName = collectionName;
    }

    /// <summary>
    /// This must give the same id for a document on every call, because SaveAsync and
    /// DeleteWhereAsync use it as the storage key.
    /// </summary>
    protected abstract string GetId(T document);

    public Task<T[]> GetAllAsync(CancellationToken cancellationToken)
    {
        return _database.GetAllAsync<T>(_collectionName, cancellationToken);
    }

    public Task<T?> GetAsync(string id, CancellationToken cancellationToken)
    {
        return _database.GetAsync<T>(_collectionName, id, cancellationToken);
    }

    public virtual async Task<T> SaveAsync(T document, CancellationToken cancellationToken)
    {
        await _database.SaveAsync(_collectionName, GetId(document), document, cancellationToken).ConfigureAwait(false);
        return document;
    }

    public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken)
    {
        return _database.DeleteAsync(_collectionName, id, cancellationToken);
    }

    /// <summary>
    /// Loads the whole collection and deletes the matches one at a time, each on its own
    /// connection. There is no transaction, so a failure midway leaves the earlier deletions done.
    /// </summary>
    protected async Task DeleteWhereAsync(Func<T, bool> predicate, CancellationToken cancellationToken)
    {
        foreach (var document in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(predicate))
        {
            await DeleteAsync(GetId(document), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ids come from a per-collection counter kept apart from the documents, so the id of a deleted
    /// document is not handed out again.
    /// </summary>
    protected Task<int> NextIdAsync(CancellationToken cancellationToken)
    {
        return _database.NextIdAsync(_collectionName, cancellationToken);
    }
}
