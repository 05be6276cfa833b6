/*
 * Partial UserService members that manage a user's lifecycle around the database. A user's stored
 * details are refreshed from Active Directory, and the user's rows are either deleted or remapped
 * across many tables in one batched SQL statement. User sources are created, users are
 * deactivated, and the active-user count is checked against the license. Permission questions are
 * answered by a permission manager built for the calling user, which receives either the whole
 * user set or a single user and operation.
 */
using Oblatix.ManicTime.Server.Authentication.Directory;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.WorkTimeSettings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Windows only, because Active Directory is read here. The connection configuration is
        /// loaded on every call, and the user is looked up by UserKey with the service account's
        /// credentials. The database is written only when the directory details differ from the
        /// stored ones.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            var configuration = await _connectionModel.LoadConnectionConfiguration(cancellationToken);
            var options = new ActiveDirectoryReaderOptions
            {
                LdapServer = configuration.DomainController,
                ConnectDomain = configuration.ConnectionDomain,
                UserName = configuration.ServiceUser,
                Password = configuration.ServiceUserPassword
            };

            // The using block disposes the reader once the lookup and any update finish.
            using (var reader = new ActiveDirectoryReader(options))
            {
                var principal = reader.FindUserByUserKey(user.UserKey);

                // A user missing from the directory leaves the stored record unchanged.
                if (principal == null)
                    return;

                // The existing UserId is carried into the directory copy, so the later update
                // targets the same user row.
                var directoryUser = Windows.CreateFromUserPrincipal(principal, user.UserId);

                if (!user.EqualDetailTo(directoryUser))
                    await _databaseExecutor.UpdateUserDetails(directoryUser, cancellationToken);
            }
        }

        /// <summary>
        /// The steps run in order: timelines first, then custom work-time settings, then one
        /// batched statement. Rows matched on UserId and UserType are deleted. Several history
        /// tables are instead rewritten through ID_MERGE, so those records stay in place under a
        /// changed id rather than being removed.
        /// </summary>
        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            await DeleteUserTimelinesAsync(user.UserId, cancellationToken);

            await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken);

            // The string has no interpolation holes; the user's values reach the SQL only through
            // the @UserId and @UserType parameters.
            var query = $@"DELETE FROM UMUsers_Has_UMUserGroups
                            WHERE UserId = @UserId AND UserType = @UserType;

                           UPDATE WorkDayHistoryEntries SET UserId = ID_MERGE(UserId, 100001) WHERE UserId = @UserId;

                           DELETE FROM UMUsers_Has_UMUserGroups
                           WHERE UserId = @UserId AND UserType = @UserType;

                           UPDATE LoggingRulesUsers SET UserId = ID_MERGE(UserId, 100005) WHERE UserId = @UserId;

                           DELETE FROM PersonalTimelineUsers
                           WHERE UserId = @UserId AND UserType = @UserType;

                           UPDATE PersonalTimelineEvents SET UserId = ID_MERGE(UserId, 100002) WHERE UserId = @UserId;

                           DELETE FROM TeamTimelineUsers
                           WHERE UserId = @UserId AND UserType = @UserType;

                           UPDATE TeamTimelineEvents SET UserId = ID_MERGE(UserId, 100002) WHERE UserId = @UserId;

                           DELETE FROM TimelineTagsUsers
                           WHERE UserId = @UserId AND UserType = @UserType;

                           UPDATE TimelineTagsUsers SET UserId = ID_MERGE(UserId, 100003) WHERE UserId = @UserId;

                           DELETE FROM UMUsers_Has_UMPermissions
                           WHERE UserId = @UserId AND UserType = @UserType;

                           DELETE FROM WorkTimeSettingsCustomUsers
                           WHERE UserId = @UserId AND UserType = @UserType;

                           UPDATE WorkTimeSettingsCustomUsers SET UserId = ID_MERGE(UserId, 100004) WHERE UserId = @UserId;
                           DELETE FROM LeaveScheduleEntries WHERE UserId = @UserId AND UserType = @UserType;
                           DELETE FROM LeaveAutomaticCompletionLicenseEntries WHERE UserId = @UserId AND UserType = @UserType;
                           DELETE FROM LeaveAutomaticCompletionWorkdayEntries WHERE UserId = @UserId AND UserType = @UserType;
                           DELETE FROM LeaveRequestApprovals WHERE UserId = @UserId AND UserType = @UserType;
                           DELETE FROM LeaveTypesOnLeaveRequests WHERE UserId = @UserId AND UserType = @UserType;
                           DELETE FROM LeaveRequests WHERE UserId = @UserId AND UserType = @UserType;
                           DELETE FROM LeaveTypesOfLeaveCustomizations WHERE UserId = @UserId AND UserType = @UserType;
                           DELETE FROM AllowedLeaves WHERE UserId = @UserId AND UserType = @UserType;";

            // Both parameters are bound once and shared by every statement in the batch.
            await _databaseExecutor.Query(x => x
                .Text(query)
                .Parameter("UserId", user.UserId)
                .Parameter("UserType", user.GetUserType()), cancellationToken);
        }

        /// <summary>
        /// Matches on UserId alone, so this removes custom setting rows for that id whatever their
        /// user type.
        /// </summary>
        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            var query = $@"DELETE FROM WorkTimeSettingsCustomUsers
                            WHERE UserId = @UserId";

            await _databaseExecutor.Query(x => x
                .Text(query)
                .Parameter("UserId", userId), cancellationToken);
        }

        /// <summary>
        /// Every optional argument defaults to null and is passed positionally to ManicTimeUser in
        /// the same order.
        /// </summary>
        public IUserSource CreateUserSource(
            string username,
            string displayName = null,
            string password = null,
            string token = null,
            string cookieSecret = null,
            string lockSecret = null,
            string passwordResetSecret = null)
        {
            return new ManicTimeUser(username, displayName, password, token,
                cookieSecret, lockSecret, passwordResetSecret);
        }

        /// <summary>
        /// The result of Deactivate replaces the argument and is then persisted; the caller gets
        /// back whatever UpdateAsync returns.
        /// </summary>
        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser,
            CancellationToken cancellationToken)
        {
            serverUser = serverUser.Deactivate();

            return await UpdateAsync(serverUser, cancellationToken);
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            // Active users are counted as of one month after the current UTC time.
            var nextMonth = DateTime.UtcNow.AddMonths(1);

            var desktopLicenseCount = await _activationConfigurationProvider.GetLicenseTypeCountAsync(ServerLicenseType.Desktop, cancellationToken);
            var serverLicenseCount = await _activationConfigurationProvider.GetLicenseTypeCountAsync(ServerLicenseType.Server, cancellationToken: cancellationToken);

            // When neither the desktop nor the server license count exceeds one, the method
            // reports false without counting users.
            if (desktopLicenseCount <= 1 && serverLicenseCount <= 1)
                return false;

            var userLimit = await _activationConfigurationProvider.GetMaxUsersAsync(cancellationToken);
            var usersCountTask = _userController.GetActiveUsersCountFor(nextMonth, null);

            await Task.WhenAll(usersCountTask);

            // The count arrives as text; a non-numeric value throws ApplicationException instead
            // of being treated as zero.
            if (!int.TryParse(usersCountTask.Result, out int activeUsersCount))
                throw new ApplicationException($"Couldn't parse user count.");

            // The comparison is strict: a limit of 50 with 49 active users gives true, while 50
            // active users gives false.
            return userLimit > activeUsersCount;
        }

        /// <summary>
        /// The input users are keyed by UserId, so two users with the same id make ToDictionary
        /// throw. The permission manager is built for currentUserId, and the unwrapped Value of its
        /// result maps each user id to that caller's allowed operations.
        /// </summary>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users,
            int currentUserId,
            CancellationToken cancellationToken = default)
        {
            var result = await (await GetPermissionManager(currentUserId, cancellationToken))
                .GetAllowedOperationsAsync(users.ToDictionary(u => u.UserId), cancellationToken);

            return result.Value;
        }

        /// <summary>
        /// Same flow for one user: the caller's permission manager checks a single operation
        /// against user.UserId, and the result's Value is returned.
        /// </summary>
        public async Task<bool> CheckAllowedOperationsAsync(
            ServerUser user,
            int currentUserId,
            ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken = default)
        {
            var result = await (await GetPermissionManager(currentUserId, cancellationToken))
                .CheckAllowedOperationsAsync(user.UserId, serverUserOperation, cancellationToken);

            return result.Value;
        }
    }
}
