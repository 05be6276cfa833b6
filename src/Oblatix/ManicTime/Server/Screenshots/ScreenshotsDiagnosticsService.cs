using Oblatix.ManicTime.Shared.Screenshots;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// The screenshots on the local disk storage: one folder per user in the screenshots folder.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings appSettings)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        var userDir = Path.Combine(ScreenshotStorageConfigurationService.GetScreenshotsDir(appSettings.GetSnapshot()), userId);
        if (Directory.Exists(userDir))
        {
            Directory.Delete(userDir, true);
        }

        return Task.CompletedTask;
    }
}
