/*
 * Keeps tag combination lists in the tagCombinationLists collection, keyed by the string of Id.
 * DeleteAllForTenantAsync passes a filter that matches every document, so it empties the
 * collection.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public record TagCombinationList(int Id, string[] TagCombinations);

public class TagCombinationListDatabase : DocumentCollection<TagCombinationList>
{
    public TagCombinationListDatabase(DocumentDatabase database) : base(database, "tagCombinationLists")
    {
    }

    protected override string GetId(TagCombinationList document) => document.Id.ToString();

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        return DeleteWhereAsync(_ => true, cancellationToken);
    }
}
