using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A user's timeline.
/// </summary>
public record Timeline
{
    public string TimelineKey { get; init; }
    public int UserId { get; init; }
}

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);

    Task DeleteTimelineAsync(string timelineKey, string reason, string details, CancellationToken cancellationToken = default);
}

/// <summary>
/// Timelines in the Timelines table.
/// </summary>
public class TimelineService(Database database, ILogger<TimelineService> logger) : ITimelineService
{
    /// <summary>
    /// Every timeline of every user.
    /// </summary>
    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default) =>
        database.QueryAsync<Timeline>("SELECT * FROM Timelines", cancellationToken: cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, string details, CancellationToken cancellationToken = default)
    {
        // Deleting a key that does not exist changes nothing, but the deletion is still logged.
        await database.ExecuteAsync("DELETE FROM Timelines WHERE TimelineKey = @timelineKey", new { timelineKey }, cancellationToken).ConfigureAwait(false);
        // Reason and details go only to the log; they are not stored.
        logger.LogInformation("Timeline {TimelineKey} deleted ({Reason}) {Details}", timelineKey, reason, details);
    }
}
