/*
 * Applies a license key and stores it. For licensed keys it first asks the client settings
 * repository for a status and stops with an exception if none comes back. It then writes the
 * formatted license to the deployment file and stores the same licensing object in the global
 * client settings through a scoped updater that commits at the end.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicensingSettingsUpdater(GlobalAppSettings appSettings, ClientSettingsRepository clientSettingsRepository)
{
    public async Task UpdateLicensingAsync(LicenseKey request, CancellationToken cancellationToken = default)
    {
        if (request.Kind == LicenseKind.Licensed)
        {
            var details = clientSettingsRepository.GetLicenseStatus(request.Primary, request.Secondary);
            // A null status aborts before anything is written, so neither the deployment file nor
            // the global settings change.
            if (details == null)
            {
                throw new InvalidOperationException("请重启服务");
            }
        }
        var licensing = new ClientSettingsLicensingDto { License = request.Format() };
        DeploymentFileHelper.WriteLicensing(licensing);
        using var globalSettingsUpdater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var prevGlobalSettings = globalSettingsUpdater.GetClientSettings();
        // The record with-expression keeps every other client setting and replaces only Global,
        // merging the licensing entry into the existing dynamic settings.
        globalSettingsUpdater.SetClientSettings(prevGlobalSettings with
        {
            Global = new DynamicSettings(prevGlobalSettings.Global).Update(StringTable.Get(35073), licensing).Serialize()
        });
        await globalSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
