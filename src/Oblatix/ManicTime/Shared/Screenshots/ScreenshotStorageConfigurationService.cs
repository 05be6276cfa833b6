using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>
/// Prepares the screenshot storage; "LocalDisk", the only provider, keeps screenshots in the
/// Screenshots folder of the data folder.
/// </summary>
public class ScreenshotStorageConfigurationService(GlobalAppSettings appSettings) : IStartupService
{
    public static string DefaultProviderName { get; set; }

    public static string GetScreenshotsDir(IGlobalAppSettingsSnapshot snapshot) => Path.Combine(snapshot.DataDir(), "Screenshots");

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        if (DefaultProviderName != "LocalDisk")
        {
            throw new NotSupportedException("Screenshot storage provider not supported: " + DefaultProviderName);
        }

        Directory.CreateDirectory(GetScreenshotsDir(appSettings.GetSnapshot()));
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
