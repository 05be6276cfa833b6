/*
 * Maps between Windows account names and security identifiers, and reads display names and e-mail
 * addresses from the local machine or the domain. Each WindowsUser it returns holds
 * GetUserDetailsAsync as its detail loader, so details are fetched later through that user.
 * FindManyAsync ties stored users to accounts and produces one finding per requested source, in
 * request order.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;

using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder {
  private readonly IUserDatabase _userDatabase;

  public WindowsUserFinder(IUserDatabase userDatabase) => _userDatabase = userDatabase;

  [SupportedOSPlatform("windows")]
  public WindowsUser Find(string username) {
    // A bare name such as "jdoe" is prefixed with the machine's NetBIOS domain and a backslash;
    // names already holding "\" or "@" are used as given.
    var userName = username.Contains('\\') || username.Contains('@') ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
    var acc = new NTAccount(userName);
    try {
      var user = FindByIdentityReference(acc.Translate(typeof(SecurityIdentifier)));
      return user;
    } catch (SystemException) {
      return null;
    }
  }

  [SupportedOSPlatform("windows")]
  public WindowsUser FindBySecurityId(string securityIdentifier) {
    // A malformed identifier string makes the SecurityIdentifier constructor throw, and that error
    // is not caught here.
    var theUser = FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    return theUser;
  }

  [SupportedOSPlatform("windows")]
  public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
    => Task.Run(() => {
        try {
          var contextTypes = new[] {ContextType.Machine, ContextType.Domain};
          // Machine accounts are tried before the domain, and the first principal with a name
          // wins. Failures, including cancellation raised inside the loop, are logged and give
          // null.
          foreach (var contextType in contextTypes) {
            cancellationToken.ThrowIfCancellationRequested();
            var userPrincipal = GetUserDetails(securityIdentifier, contextType);
            cancellationToken.ThrowIfCancellationRequested();
            if (userPrincipal?.Name != null)
              return userPrincipal;
          }
        } catch (Exception exception) {
          ApplicationLog.WriteError(exception);
        }

        return null;
      }, cancellationToken);

  [SupportedOSPlatform("windows")]
  private UserDetails GetUserDetails(string securityIdentifier, ContextType contextType) {
    try {
      using var principalContext = new PrincipalContext(contextType);
      using var userPrincipal = UserPrincipal.FindByIdentity(principalContext, securityIdentifier);
      if (userPrincipal != null)
        return new UserDetails(userPrincipal.DisplayName ?? userPrincipal.Name, userPrincipal.EmailAddress);
    } catch (Exception exception) {
      ApplicationLog.WriteError(exception);
    }

    return null;
  }

  [SupportedOSPlatform("windows")]
  private WindowsUser FindByIdentityReference(IdentityReference reference) {
    try {
      var userName = reference.Translate(typeof(NTAccount));
      var user = new WindowsUser(reference.ToString(), userName.Value, GetUserDetailsAsync);
      return user;
    } catch (IdentityNotMappedException) {
      return null;
    }
  }

  [SupportedOSPlatform("windows")]
  public async Task<WindowsDomainUsers.WindowsUserFinding[]> FindManyAsync(IUserSource[] userSources, CancellationToken cancellationToken) {
    var users = await _userDatabase.GetAllUsersAsync(cancellationToken);
    var findings = new List<WindowsDomainUsers.WindowsUserFinding>();
    foreach (var userSource in userSources) {
      // Each finding carries the stored user it belongs to: the one with the source's id, else the one
      // with the source's name as its account name. That user is looked up by account name, else username.
      var user = users.FirstOrDefault(x => userSource.UserId != null ? x.Id == userSource.UserId : x.AccountName == userSource.Username);
      var name = user?.AccountName ?? user?.Username;
      var windowsUser = name == null ? null : Find(name);
      var details = windowsUser == null ? null : await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
      // "DOMAIN\jdoe" splits into "DOMAIN" and "jdoe"; a name without a backslash gives the whole
      // name for both parts.
      var account = windowsUser?.Username.Split('\\');
      findings.Add(new(new ServerUserSource(user?.Id), details == null ? null : new WindowsDomainUsers.WindowsUserDetails(details.Name, details.Email, account[0], account[^1], windowsUser.UserKey)));
    }

    return findings.ToArray();
  }
}
