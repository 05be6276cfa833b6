using Oblatix.ManicTime.Server.Configuration;

namespace Oblatix.ManicTime.Server.Configuration
{
    public enum ServerLicenseType
    {
        Desktop,
        Server
    }
}

namespace Oblatix.ManicTime.Server.Features.Licensing
{
    /// <summary>
    /// The licence figures of the stored licence: a licensed, unexpired key gives one server licence
    /// and its user count of desktop licences; otherwise every figure is 0.
    /// </summary>
    internal class ActivationConfigurationProvider(LicenseResolver licenseResolver)
    {
        public Task<int> GetLicenseTypeCountAsync(ServerLicenseType licenseType, CancellationToken cancellationToken = default)
        {
            var license = GetValidLicense();
            return Task.FromResult(license == null ? 0 : licenseType == ServerLicenseType.Server ? 1 : license.Limitations.MaxUsersCount ?? 0);
        }

        public Task<int> GetMaxUsersAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(GetValidLicense()?.Limitations.MaxUsersCount ?? 0);

        private LicenseResult GetValidLicense() =>
            licenseResolver.GetLicense() is { Info.Type: LicenseType.Licensed, Status.IsExpired: false } license ? license : null;
    }
}
