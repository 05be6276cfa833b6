/*
 * Reads the global client settings and passes their licensing section to DeploymentFileHelper,
 * then parses the stored license string. A blank or absent license and a key the repository has no
 * status for both give null. A trial key gives the trial result without asking the repository. Any
 * other key is paired with the details the repository returns.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseResolver
{
    public LicenseResolver(
        GlobalAppSettings globalAppSettings, ClientSettingsRepository clientSettingsRepository)
    {
        this._globalAppSettings = globalAppSettings;
        this._clientSettingsRepository = clientSettingsRepository;
    }

    public LicenseResult GetLicense()
    {
        ClientSettingsDto globalClientSettings =
            this._globalAppSettings
                .GetSnapshotForGlobalScope()
                .GetClientSettings()
                .DeserializeGlobal();
        ClientSettingsLicensingDto clientSettingsLicensing = globalClientSettings?.Licensing;

        // This runs before any early return, so it happens on every lookup, and it receives null
        // when the settings have no licensing section.
        DeploymentFileHelper.WriteLicensing(clientSettingsLicensing);

        LicenseKey licenseKey =
            LicenseKey.Parse(clientSettingsLicensing?.License);

        if (licenseKey is null)
        {
            return null;
        }

        if (licenseKey.Kind == LicenseKind.FreeTrial)
        {
            return LicenseResult.rys;
        }

        LicenseDetails licenseDetails = this._clientSettingsRepository.GetLicenseStatus(
            licenseKey.Primary, licenseKey.Secondary);

        if (licenseDetails is null)
        {
            return null;
        }

        return new(licenseKey, licenseDetails);
    }

    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ClientSettingsRepository _clientSettingsRepository;
}
