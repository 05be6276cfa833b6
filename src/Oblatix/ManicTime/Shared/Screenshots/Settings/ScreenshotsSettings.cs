using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Screenshot settings; a null <see cref="Dir"/> means the Screenshots folder of the data folder.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, string? Url, int? KeepDays, bool KeepDaysEnabled);

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    /// <summary>
    /// With nothing stored, screenshots are off and every optional value is null.
    /// </summary>
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, false);

    /// <summary>
    /// Stored with camelCase names, so the flag lands at screenshots/enabled, the same path
    /// SetScreenshotsEnabled writes.
    /// </summary>
    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings) =>
        updater.Set(Key, JObject.FromObject(settings, JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() })));

    /// <summary>
    /// Sets only the enabled flag under the screenshots key.
    /// </summary>
    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) => updater.Set(Key + "/enabled", enabled);
}
