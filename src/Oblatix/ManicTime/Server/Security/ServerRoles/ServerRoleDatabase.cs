using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Rights.Roles;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// The users of each server role, in the ServerRoleUsers table.
/// </summary>
public class ServerRoleDatabase(Database database)
{
    /// <summary>
    /// COUNT(*) always returns exactly one row, so Single cannot fail. Duplicate role rows still
    /// give true.
    /// </summary>
    public async Task<bool> IsAdministratorAsync(int userId, CancellationToken cancellationToken = default) =>
        (await database.QueryAsync<long>("SELECT COUNT(*) FROM ServerRoleUsers WHERE ServerRoleId = @roleId AND UserId = @userId",
            new { roleId = ServerRole.AdministratorRoleId, userId }, cancellationToken).ConfigureAwait(false)).Single() > 0;

    /// <summary>
    /// Role membership is read again on each call, so a role change applies to the next token.
    /// </summary>
    public async Task<AuthorizationToken> GetAuthorizationTokenAsync(int userId, CancellationToken cancellationToken = default) =>
        new(await IsAdministratorAsync(userId, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The username a source is stored under; a super administrator is a stored user of the
    /// administrator role.
    /// </summary>
    public async Task<ServerUsername> GetUsernameAsync(IUserSource userSource, CancellationToken cancellationToken = default)
    {
        // Matches by UserType and UserKey, not by id. A source that has no stored user yet is
        // never an administrator.
        var administrators = await database.QueryAsync<long>("""
            SELECT COUNT(*) FROM ServerRoleUsers r JOIN Users u ON u.UserId = r.UserId
            WHERE r.ServerRoleId = @roleId AND u.UserType = @UserType AND u.UserKey = @UserKey
            """, new { roleId = ServerRole.AdministratorRoleId, userSource.UserType, userSource.UserKey }, cancellationToken).ConfigureAwait(false);
        return new ServerUsername(userSource.Username, userSource.UserType, userSource.UserKey, administrators.Single() > 0);
    }

    /// <summary>
    /// The ManicTime user is used directly as the source, so the result is the same as from
    /// GetUsernameAsync.
    /// </summary>
    public Task<ServerUsername> ChooseUsernameAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default) =>
        GetUsernameAsync(manicTimeUser, cancellationToken);

    /// <summary>
    /// A user with no role rows is fine; nothing is deleted.
    /// </summary>
    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken = default) =>
        database.ExecuteAsync("DELETE FROM ServerRoleUsers WHERE UserId = @userId", new { userId }, cancellationToken);
}
