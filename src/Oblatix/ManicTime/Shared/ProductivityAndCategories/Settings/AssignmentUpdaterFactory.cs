using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A user's category assignment in the Assignments table.
/// </summary>
public record Assignment
{
    public int AssignmentId { get; init; }
    public int UserId { get; init; }
}

/// <summary>
/// Creates updaters of the category assignments.
/// </summary>
public class AssignmentUpdaterFactory(Database database)
{
    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken = default) =>
        new(database, await database.QueryAsync<Assignment>("SELECT * FROM Assignments", cancellationToken: cancellationToken).ConfigureAwait(false));
}

/// <summary>
/// Changes a copy of the assignments; CommitAsync deletes from the table those it removed.
/// </summary>
public sealed class AssignmentUpdater(Database database, Assignment[] assignments) : IDisposable
{
    private readonly List<Assignment> _assignments = [.. assignments];

    public void DeleteAll() => _assignments.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => _assignments.RemoveAll(x => predicate(x));

    public Task CommitAsync(CancellationToken cancellationToken = default) =>
        database.ExecuteAsync("DELETE FROM Assignments WHERE AssignmentId IN @deleted",
            new { deleted = assignments.Except(_assignments).Select(x => x.AssignmentId).ToArray() }, cancellationToken);

    public void Dispose()
    {
    }
}
