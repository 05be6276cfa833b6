/*
 * Removes a user and the data tied to them: timelines, server role memberships, leaves,
 * notifications, annual leave grants, team memberships, custom work time settings, screenshots,
 * user-scoped global settings and assignments, then the user record. The first group of deletions
 * runs inside a user context scope built for this user, and the rest runs after that scope is
 * disposed. With multitenancy enabled, the tenant's leave types, tag combination lists and all
 * assignments are deleted too. Without it, only this user's assignments are.
 */
using System.Runtime.CompilerServices;
using System.Transactions;
using JetBrains.Annotations;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Rights.Roles;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.ExceptionHandling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task DeleteAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RemoveAllUserReferences"))
        {
            // The context pairs the user with an unset authorization token and the user's own
            // settings scope, and applies only to the calls inside the using block.
            var userContext = new UserContext(
                user,
                AuthorizationToken.NotSet,
                SettingsScopes.User(user.UserId)
            );
            using (_userContextScopeFactory.Create(userContext))
            {
                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                // ToArray collects the matching grants before any are deleted. Each delete passes
                // CancellationToken.None, so once the loop starts the caller's token does not stop
                // the individual deletions.
                foreach (var annualLeave in (await _annualLeaveDatabase.GetAllAsync(cancellationToken)
                             .ConfigureAwait(false))
                         .Where(x => x.ReceivingUserId == user.UserId)
                         .ToArray())
                    await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None)
                        .ConfigureAwait(false);

                // This is tenant-wide: every leave type is removed, not just ones linked to this
                // user.
                if (_multitenancySettings.Enabled)
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                if (_multitenancySettings.Enabled)
                {
                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                    // Here DeleteAll clears every assignment in the tenant. The non-multitenant
                    // branch further down removes only rows whose UserId matches.
                    using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken)
                        .ConfigureAwait(false);
                    assignmentUpdater.DeleteAll();
                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // Only teams that list the user as a member are saved, each replaced by the result of
            // RemoveMember.
            foreach (var team in teams)
                if (team.Members.Any(x => x.UserId == user.UserId))
                    await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);

            await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

            // The updater covers the "User" scope keyed by the user id string, with no point in
            // time given.
            var globalAppSettings = await _globalAppSettings.GetUpdaterAsync(
                new[] { new SettingsScope("User", user.UserId.ToString()) },
                when: null,
                cancellationToken).ConfigureAwait(false);
            using (globalAppSettings)
            {
                // Every root key in that scope is deleted, and email report entries are collected
                // before one commit saves both changes.
                foreach (var key in globalAppSettings.GetAllRootKeys())
                    globalAppSettings.Delete(key);

                globalAppSettings.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
                await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            if (!_multitenancySettings.Enabled)
            {
                using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken)
                    .ConfigureAwait(false);
                assignmentUpdater.DeleteRange(x => x.UserId == user.UserId);
                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // The user record is removed last. An exception in any earlier step leaves it in
            // place.
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }
}
