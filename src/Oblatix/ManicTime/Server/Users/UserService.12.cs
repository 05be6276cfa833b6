using Oblatix.ManicTime.Server.Authentication.Directory;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Features.Licensing;
using Oblatix.ManicTime.Server.Users.UserQuery;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService
{
    private readonly DatabaseExecutor _databaseExecutor;
    private readonly ActivationConfigurationProvider _activationConfigurationProvider;
    private readonly UserController _userController;
    private readonly ActiveDirectoryConnectionModel _connectionModel;

    public Task<ServerUser> UpdateAsync(ServerUser serverUser, CancellationToken cancellationToken = default) =>
        _userDatabase.SaveAsync(serverUser, cancellationToken);

    public async Task<UserList> GetAllUsersIncludingLockedAsync(CancellationToken cancellationToken = default) =>
        new(await _userDatabase.GetAllUsersAsync(true, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Loads every team and keeps those listing the user as a member. A user in no team gets an
    /// empty array.
    /// </summary>
    public async Task<TeamUser[]> GetUserTeamsAsync(int userId, CancellationToken cancellationToken = default) =>
        (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
        .Where(x => x.Members.Any(m => m.UserId == userId))
        .Select(x => new TeamUser(x.TeamId, userId))
        .ToArray();

    /// <summary>
    /// The licence limit is read once, when the manager is built, so a later change needs a new
    /// manager.
    /// </summary>
    private async Task<UserPermissionManager> GetPermissionManager(int currentUserId, CancellationToken cancellationToken) =>
        new(new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(_globalAppSettings.GetSnapshot().AuthenticationType(), currentUserId,
            await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))), _userDatabase);

    /// <summary>
    /// The message is logged as a structured property, not formatted into the text.
    /// </summary>
    private void _NotifyIncorrectLogins(string message) => _logger.LogWarning("Incorrect login: {Message}", message);

    /// <summary>
    /// Tells the log when a new user finds no free licence seat.
    /// </summary>
    private async Task NotifyAboutTrialRestrictionsAsync(CancellationToken cancellationToken)
    {
        // Only logs. Adding the user is neither blocked nor delayed here.
        if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
        {
            _logger.LogWarning("The licence has no free user seat for new users.");
        }
    }
}
