/*
 * Refreshes stored users' names, usernames and e-mail addresses from Windows accounts. Each
 * account is looked up by the security identifier kept as the user's key, and only when the
 * configured authentication type is Windows.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService {
  public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory", null);
    // Users are processed one at a time, in the order the sequence yields them.
    foreach (var user in users)
      await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
  }

  public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory", null);
    var settings = _globalAppSettings.GetSnapshot();
    var windowsUser = settings.AuthenticationType() == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
    if (windowsUser == null)
      return;

    // Waits at most 30 seconds for the directory lookup; a null result keeps the stored name and
    // e-mail.
    var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

    // Returns without saving only when nothing differs: no new known display name, the same
    // username, and no new known e-mail. Missing details count as unchanged.
    if (userDetails?.Name == null || user.DisplayName == userDetails.Name)
      if (user.Username == windowsUser.Username)
        if (userDetails == null || userDetails.Email == null || user.Email == userDetails.Email)
          return;

    await _userDatabase.SaveAsync(user.Update(windowsUser.Username, userDetails?.Name ?? user.DisplayName, user.UserKey, userDetails?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
  }
}
