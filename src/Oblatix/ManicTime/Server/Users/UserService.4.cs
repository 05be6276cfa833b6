/*
 * Records a password-reset request for a user, and removes a user's custom work-time settings and
 * timelines. ForgetPasswordAsync checks the reset data and loads the single stored user matching
 * the type and key. Unless that user is locked, it saves the user with an encrypted reset secret
 * and its date. The two private helpers each delete only the entries whose UserId matches the
 * given id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
        {
            using var profiler = Profiler.Task("UserService.ForgetPasswordAsync");

            // Both the reset secret and its date are required; if either is missing the method
            // throws instead of returning null.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
                !manicTimeUser.PasswordResetDate.HasValue)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(
                manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

            // SingleOrDefault throws if more than one stored user matches the type and key; no
            // match gives null.
            var serverUser = serverUsers.SingleOrDefault();
            // A non-empty LockSecret blocks the reset, so the method returns null and saves
            // nothing.
            if (serverUser == null ||
                !string.IsNullOrEmpty(serverUser.LockSecret))
            {
                return null;
            }

            // The secret is encrypted before it is stored, and the user returned by ForgetPassword
            // is what gets saved and returned.
            var forgottenPasswordUser = serverUser.ForgetPassword(TripleDesCrypto.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);

            return await _userDatabase.SaveAsync(forgottenPasswordUser, cancellationToken).ConfigureAwait(false);
        }

        private async Task DeleteCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
        {
            var appSettingsSnapshot = _globalAppSettings.GetSnapshot();
            // With OpenIdConnect plus multitenancy the plain updater is used; any other
            // combination takes the global-scope updater.
            var updater = appSettingsSnapshot.AuthenticationType() == "OpenIdConnect" &&
                          appSettingsSnapshot.MultitenancyEnabled()
                ? await _globalAppSettings.GetUpdaterAsync()
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
            
            using (updater)
            {
                var customWorkTime = updater.GetWorkTimeCustomWorkTime();
                var settingsToRemove = customWorkTime.Where(x => x.UserId == userId).ToArray();
                // The method commits only when matching entries existed, so users without custom
                // work time cause no write.
                if (settingsToRemove.Any())
                {
                    customWorkTime.RemoveRange(settingsToRemove);
                    updater.SetWorkTimeCustomWorkTime(customWorkTime);
                    
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            // All timelines are fetched and filtered here, then each match is deleted one at a
            // time with the reason "DeleteUser".
            foreach (var timeline in timelines.Where(x => x.UserId == userId))
            {
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
