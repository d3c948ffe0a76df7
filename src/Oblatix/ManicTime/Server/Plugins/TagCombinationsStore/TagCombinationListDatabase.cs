using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public record TagCombinationList(int Id, string Name);

public class TagCombinationListDatabase(JsonStore store)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        // Empties the whole "tagCombinationLists" list. The token is not observed.
        store.Update<TagCombinationList>("tagCombinationLists", lists => lists.Clear());
        return Task.CompletedTask;
    }
}
