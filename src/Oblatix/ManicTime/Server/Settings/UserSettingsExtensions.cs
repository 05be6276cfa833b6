using Oblatix.ManicTime.Server.WorkTimeSettings;

namespace Oblatix.ManicTime.Server.Settings;

public static class UserSettingsExtensions
{
    /// <summary>
    /// The users' own work times ("workTime/customWorkTime").
    /// </summary>
    public static List<WorkTimeCustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<List<WorkTimeCustomWorkTime>>("workTime/customWorkTime") ?? [];

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<WorkTimeCustomWorkTime> customWorkTime) =>
        updater.Set("workTime/customWorkTime", customWorkTime);

    /// <summary>
    /// Drops the email report state ("emailReports") of the updater's user scope.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
    {
        updater.Delete("emailReports");
        logger.LogInformation("Email reports of user {UserId} removed at {Time}", userId, timeProvider.GetUtcNow());
    }
}
