using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Tag combination lists in the TagCombinationLists table.
/// </summary>
public class TagCombinationListDatabase(Database database)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default) =>
        database.ExecuteAsync("DELETE FROM TagCombinationLists", cancellationToken: cancellationToken);
}
