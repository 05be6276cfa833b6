using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class Windows
{
    /// <summary>
    /// The Windows user of a directory principal, with the details the directory holds.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static ServerUser CreateFromUserPrincipal(UserPrincipal principal, int userId) =>
        new()
        {
            UserId = userId, UserType = "Windows", UserKey = principal.Sid.Value, Username = principal.SamAccountName, Name = principal.DisplayName ?? principal.Name,
            Email = principal.EmailAddress, Domain = principal.Context.Name, AccountName = principal.SamAccountName, Sid = principal.Sid.Value
        };
}
