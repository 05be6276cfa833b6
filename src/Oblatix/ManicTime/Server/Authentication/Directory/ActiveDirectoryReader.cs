using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.Directory;

/// <summary>
/// How the server connects to Active Directory (the "activeDirectory" settings).
/// </summary>
public record ActiveDirectoryConnectionConfiguration(string DomainController, string ConnectionDomain, string ServiceUser, string ServiceUserPassword);

public class ActiveDirectoryConnectionModel(GlobalAppSettings appSettings)
{
    /// <summary>
    /// Missing settings give a configuration of all nulls, never null.
    /// </summary>
    public Task<ActiveDirectoryConnectionConfiguration> LoadConnectionConfiguration(CancellationToken cancellationToken = default) =>
        Task.FromResult(appSettings.GetSnapshot().Get<ActiveDirectoryConnectionConfiguration>("activeDirectory") ?? new(null, null, null, null));
}

public class ActiveDirectoryReaderOptions
{
    public string LdapServer { get; set; }
    public string ConnectDomain { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
}

/// <summary>
/// Reads users from the domain, through the given server or else the given domain.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ActiveDirectoryReader(ActiveDirectoryReaderOptions options) : IDisposable
{
    /// <summary>
    /// LdapServer wins over ConnectDomain; with both null the context uses the domain of the
    /// machine it runs on.
    /// </summary>
    private readonly PrincipalContext _context = new(ContextType.Domain, options.LdapServer ?? options.ConnectDomain, options.UserName, options.Password);

    /// <summary>
    /// The user key is a SID; FindByIdentity gives null when no user matches.
    /// </summary>
    public UserPrincipal FindUserByUserKey(string userKey) => UserPrincipal.FindByIdentity(_context, IdentityType.Sid, userKey);

    /// <summary>
    /// Disposing the reader disposes its context.
    /// </summary>
    public void Dispose() => _context.Dispose();
}

public static class ActiveDirectoryDatabaseExtensions
{
    /// <summary>
    /// All five fields are overwritten, null values included; a UserId with no row updates nothing
    /// and does not fail.
    /// </summary>
    public static Task UpdateUserDetails(this DatabaseExecutor databaseExecutor, ServerUser user, CancellationToken cancellationToken) =>
        databaseExecutor.Query(x => x
            .Text("UPDATE Users SET Name = @Name, Email = @Email, Domain = @Domain, AccountName = @AccountName, Sid = @Sid WHERE UserId = @UserId")
            .Parameter("Name", user.Name)
            .Parameter("Email", user.Email)
            .Parameter("Domain", user.Domain)
            .Parameter("AccountName", user.AccountName)
            .Parameter("Sid", user.Sid)
            .Parameter("UserId", user.UserId), cancellationToken);
}
