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
/// Creates updaters of the category assignments, one at a time.
/// </summary>
public class AssignmentUpdaterFactory(Database database)
{
    private readonly SemaphoreSlim _updateLock = new(1, 1);

    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken = default)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return new AssignmentUpdater(database,
                await database.QueryAsync<Assignment>("SELECT * FROM Assignments", cancellationToken: cancellationToken).ConfigureAwait(false),
                () => _updateLock.Release());
        }
        catch
        {
            _updateLock.Release();
            throw;
        }
    }
}

/// <summary>
/// Changes a copy of the assignments; CommitAsync stores the changes and Dispose lets the next
/// updater in.
/// </summary>
public sealed class AssignmentUpdater(Database database, Assignment[] assignments, Action release) : IDisposable
{
    private readonly List<Assignment> _assignments = [.. assignments];
    private bool _disposed;

    public void DeleteAll() => _assignments.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => _assignments.RemoveAll(x => predicate(x));

    public Task CommitAsync(CancellationToken cancellationToken = default) =>
        database.ExecuteAsync("DELETE FROM Assignments WHERE AssignmentId IN @deleted",
            new { deleted = assignments.Except(_assignments).Select(x => x.AssignmentId).ToArray() }, cancellationToken);

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            release();
        }
    }
}
