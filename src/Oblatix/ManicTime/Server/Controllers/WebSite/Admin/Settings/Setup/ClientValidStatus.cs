using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// Whether a client's user can sign in; answered by name.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Invalid,
    Valid,
    Locked
}
