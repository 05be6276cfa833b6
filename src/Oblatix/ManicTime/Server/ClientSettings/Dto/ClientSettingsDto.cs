using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings handed to desktop clients, as read from their Global JSON section.
/// </summary>
public record ClientSettingsDto
{
    public ClientSettingsLicensingDto Licensing { get; init; }
}

public record ClientSettingsLicensingDto
{
    public string License { get; init; }
}

/// <summary>
/// The deployment file: the settings file desktop clients are set up with.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto Server { get; set; }

    public ClientSettingsLicensingDto Licensing { get; set; }

    public string _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string Url { get; set; }

    public string Password { get; set; }
}

/// <summary>
/// The client settings as kept in the server settings; Global is the JSON of the global section.
/// </summary>
public record StoredClientSettings(string Global)
{
    public ClientSettingsDto DeserializeGlobal() => Global == null ? null : JsonConvert.DeserializeObject<ClientSettingsDto>(Global);
}

/// <summary>
/// A JSON settings section changed by key.
/// </summary>
public class DynamicSettings(string json)
{
    private readonly JObject _values = json == null ? new JObject() : JObject.Parse(json);

    public DynamicSettings Update(string key, object value)
    {
        _values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        return this;
    }

    public string Serialize() => _values.ToString(Formatting.None);
}

public static class ClientSettingsExtensions
{
    private const string Key = "clientSettings";

    public static StoredClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<StoredClientSettings>(Key) ?? new StoredClientSettings((string)null);

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, StoredClientSettings clientSettings) => updater.Set(Key, clientSettings);
}
