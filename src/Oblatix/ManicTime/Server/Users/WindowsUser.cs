/*
 * Represents a Windows account by its security identifier string and its account name. An optional
 * delegate loads the display name and e-mail for that identifier within a time limit.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;

using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource {
  private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

  public string UserType => "Windows";
  public string UserKey { get; }
  public string Username { get; }

  public WindowsUser(string securityId, string username,
    Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null) {
    UserKey = securityId;
    Username = username;
    _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
  }

  /// <summary>
  /// Rejects a null identity and an anonymous one, which has no user SID. The SID's string form
  /// becomes UserKey and the identity's name becomes Username.
  /// </summary>
  public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null) {
    if (windowsIdentity == null)
      throw new ArgumentNullException(nameof(windowsIdentity));
    if (windowsIdentity.User == null)
      throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

    var windowsUser = new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
    return windowsUser;
  }

  public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) {
    using var timeoutCancellationTokenSource = new CancellationTokenSource(timeout);
    // The lookup stops at whichever comes first, the caller's cancellation or the timeout; without
    // a delegate the result is simply null.
    using var combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellationTokenSource.Token);
    var userDetails = _getUserDetailsBySidAsync == null ? null : await _getUserDetailsBySidAsync(UserKey, combinedCancellationTokenSource.Token);
    return userDetails;
  }
}
