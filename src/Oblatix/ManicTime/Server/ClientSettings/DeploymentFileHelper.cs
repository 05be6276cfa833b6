using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Reads and writes the deployment file (deployment.json in the data folder).
/// </summary>
public static class DeploymentFileHelper
{
    private static readonly object SyncRoot = new();
    private static GlobalAppSettings _appSettings;

    public static void Initialize(GlobalAppSettings appSettings) => _appSettings = appSettings;

    private static string FilePath(IGlobalAppSettingsSnapshot snapshot) => Path.Combine(snapshot.DataDir(), "deployment.json");

    /// <summary>
    /// The deployment file, or null when there is none.
    /// </summary>
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot)
    {
        var path = FilePath(snapshot);
        return File.Exists(path) ? JsonConvert.DeserializeObject<DeploymentFileDto>(File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// Stores the licensing in the deployment file; the file is written only when it changes.
    /// </summary>
    public static void WriteLicensing(ClientSettingsLicensingDto licensing)
    {
        lock (SyncRoot)
        {
            var snapshot = _appSettings.GetSnapshot();
            var deployment = snapshot.GetDeploymentContent() ?? new DeploymentFileDto();
            if (deployment.Licensing == licensing)
            {
                return;
            }

            deployment.Licensing = licensing;
            Directory.CreateDirectory(snapshot.DataDir());
            File.WriteAllText(FilePath(snapshot), JsonConvert.SerializeObject(deployment, Formatting.Indented));
        }
    }

    /// <summary>
    /// The client password is kept encrypted: <paramref name="forDisplay"/> leaves it out, otherwise it is decrypted for use.
    /// </summary>
    public static void ProcessSetting(DeploymentFileDto deployment, bool forDisplay)
    {
        if (deployment?.Server?.Password is { } password)
        {
            deployment.Server.Password = forDisplay ? null : TripleDesCrypto.Decrypt(password);
        }
    }
}
