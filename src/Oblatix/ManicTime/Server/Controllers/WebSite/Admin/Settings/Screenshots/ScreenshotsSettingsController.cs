/*
 * Reads and saves the global screenshot settings for the admin UI API, checking read or write
 * permission through the current authorization token first. Both actions branch on the configured
 * authentication type. With OpenIdConnect, reads expose only the enabled flag and writes change
 * nothing. Otherwise the directory and keep-days values are also returned, and saves go through a
 * global-scope updater that is then committed.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

using Oblatix.ManicTime.Shared.Screenshots.Settings;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;
        
    public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        var settings = _globalAppSettings.GetSnapshot();
        
        // SECURITY: Asserts the caller has required authorization before returning screenshot settings.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadScreenshotsSettings);
        
        var screenshotsSettings = settings.GetScreenshotsSettings();
        // Under OpenIdConnect, Dir and KeepDays stay null in the returned model.
        return settings.AuthenticationType() == "OpenIdConnect"
            ? new ScreenshotsSettingsViewModel { Enabled = screenshotsSettings.Enabled }
            : new ScreenshotsSettingsViewModel { Enabled = screenshotsSettings.Enabled, KeepDays = screenshotsSettings.KeepDays, Dir = screenshotsSettings.Dir };
    }      
        
    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string? path, bool isPathDefault, int? daysLimitValue)
    {
        // SECURITY: Validates the authorization token to ensure the caller has the required permission level before allowing screenshot settings modification.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.WriteScreenshotsSettings);

        // When authentication is OpenIdConnect the request returns without error and without
        // saving anything.
        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            if (screenshotsEnabled)
            {

                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                // Enabling writes a whole settings object; with isPathDefault true, null is passed
                // as the directory whatever path holds.
                updater.SetScreenshotsSettings(new ScreenshotsSettings(
                    true,
                    isPathDefault ? null : path,
                    null,
                    daysLimitValue,
                    true));
                await updater.CommitAsync();
            }
            else
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                // Disabling passes only the enabled flag; the path and days-limit arguments are
                // not used on this branch.
                updater.SetScreenshotsEnabled(screenshotsEnabled);
                await updater.CommitAsync();
            }
        }
    }
}

/// <summary>
/// Response shape for the read action; Dir and KeepDays are nullable because they are left out
/// under OpenIdConnect.
/// </summary>
public class ScreenshotsSettingsViewModel
{
    public bool Enabled { get; set; }
    public string? Dir { get; set; }
    public int? KeepDays { get; set; }
}
