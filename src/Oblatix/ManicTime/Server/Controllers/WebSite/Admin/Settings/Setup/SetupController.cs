using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

using DirectoryServices = System.DirectoryServices.AccountManagement;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;
        
    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger
        )
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [HttpGet]
    [Authorize]
    [Route("")]
    public DeploymentFileDto Get()
    {
        // SECURITY: Ensures the caller has the required authorization; asserts appropriate permissions for the requested operation.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadSettings);
        var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        // The read view passes true here, while CheckUser passes false before it reads the stored
        // password.
        DeploymentFileHelper.ProcessSetting(deployment, true);
        return deployment;
    }

    [HttpGet]
    [Authorize]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        // Null or empty usernames are rejected before any settings or database access.
        if (string.IsNullOrEmpty(clientUsername))
            return ClientValidStatus.Invalid;

        try
        {
            var settings = _globalAppSettings.GetSnapshot();

            if (settings.AuthenticationType() == "ManicTime")
            {

                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()),
                    cancellationToken);
                if (users.Length == 0)
                    return ClientValidStatus.Invalid;

                // A user counts as locked when LockSecret is set; if several matches lack a
                // LockSecret, SingleOrDefault throws and the catch below returns Invalid.
                var user = users.SingleOrDefault(u => u.LockSecret == null);
                return user == null
                    ? ClientValidStatus.Locked
                    : ClientValidStatus.Valid;
            }

            // Other accounts need exactly one backslash: DOMAIN\bob splits into two parts and
            // passes, while bob or A\B\bob is Invalid.
            var parts = clientUsername.Split('\\');

            if (parts.Length != 2)
                return ClientValidStatus.Invalid;

            // Without updateClientPassword, the supplied password is replaced by the stored
            // deployment password, which is null if no server section exists.
            if (!updateClientPassword)
            {     
                
                var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                DeploymentFileHelper.ProcessSetting(deployment, false);
                clientPassword = deployment?.Server?.Password;
            }

            return CheckWindowsUser(parts[0], parts[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            // Any failure, including database errors, is logged and reported as Invalid.
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [HttpPost]
    [Authorize]
    [Route("")]
    public object? Post(CancellationToken cancellationToken)
    {
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        // Missing deployment or server sections are created so the file always has a server entry
        // to fill.
        var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
        var server = deployment.Server ?? (deployment.Server = new ClientSettingsServerDto());
        
        if (server.Url == null)
        {
            server.Url = $"{Request.Scheme}://{Request.Host}";
        }

        deployment._override = "forbid";

        // Camel-case names, indentation and dropped null properties keep unset settings out of the
        // file.
        return Json(
            deployment,
            new JsonSerializerSettings { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore, ContractResolver = new CamelCasePropertyNamesContractResolver() });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string machineDomainName, string username, string? password)
    {
        // A first part equal to this computer's name, ignoring case, validates against local
        // accounts; any other value is treated as a domain name.
        var contextType = machineDomainName.EqualsIgnoringCase(Environment.MachineName)
            ? DirectoryServices.ContextType.Machine
            : DirectoryServices.ContextType.Domain;
        try
        {
            using var context = new DirectoryServices.PrincipalContext(contextType, machineDomainName);
            return context.ValidateCredentials(username, password);
        }
        catch (Exception e)
        {
            // Directory errors, such as an unreachable domain, are logged and yield false, which
            // CheckUser maps to Invalid.
            _logger.LogError(e, "Error checking Windows user {user}", username);
            return false;
        }
    }
}

public class SetupPostViewModel
{
    public string? ServerUrl { get; set; }
    public string? DataFolderOption { get; set; }
    public string? DataFolder { get; set; }
    public string? LogOnAs { get; set; }
    public string? ClientUsername { get; set; }
    public string? ClientPassword { get; set; }
    public bool UpdateClientPassword { get; set; }
    public bool UpdatePassword { get; set; }
    public bool LogOnAsFollowingMtAuth { get; set; }
    public string? ClientUsernameMtAuth { get; set; }
    public bool SendAsFollowingUser { get; set; }
}
