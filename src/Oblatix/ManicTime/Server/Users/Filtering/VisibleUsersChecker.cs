/*
 * Decides which stored users the current user may see, either among all users or among a given
 * list of ids. On a multitenant server only the current user is ever returned. Otherwise users are
 * loaded from the user database. Unless the token allows ShowAllUsers, they are then narrowed to
 * the current user plus the team members the current user is authorized for under that same
 * operation.
 */
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker {
  private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
  private readonly IUserAccessor _userAccessor;
  private readonly IUserDatabase _userDatabase;
  private readonly IMultitenancySettings _multitenancySettings;
  private readonly TeamMembersChecker _teamMembersChecker;

  public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor,
    IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker) {
    _authorizationTokenAccessor = authorizationTokenAccessor;
    _userAccessor = userAccessor;
    _userDatabase = userDatabase;
    _multitenancySettings = multitenancySettings;
    _teamMembersChecker = teamMembersChecker;
  }

  public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    => await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);

  public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[] userIdsToCheck, CancellationToken cancellationToken = default) {
    // A null list means every user, while an empty list asks for nobody, so it returns before any
    // lookup.
    if (userIdsToCheck?.Length == 0)
      return Array.Empty<ServerUser>();

    if (_multitenancySettings.Enabled)
      return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId) ? new[] {_userAccessor.User} : Array.Empty<ServerUser>();

    // Asking only about oneself needs no database read and no permission check.
    if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
      return new[] {_userAccessor.User};

    var users = userIdsToCheck == null
      ? (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
      : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

    if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ShowAllUsers))
      return users;

    var otherUsers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ShowAllUsers, cancellationToken).ConfigureAwait(false);
    // For ids [3, 5, 7], with current user 3 and team member 5 permitted, the set is {3, 5} and
    // user 7 is dropped.
    var returnUserIds = otherUsers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();
    var result = users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    return result;
  }
}
