/*
 * Handles two maintenance tasks on stored users. The first renames Windows-type users whose
 * usernames clash, ignoring case, so that one user keeps the name. The second completes a password
 * reset when the supplied reset secret matches the one stored in encrypted form. Both read users
 * through _userDatabase, write changes back with SaveAsync, and run inside a Profiler task.
 */
using System.DirectoryServices;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Principal;
using Oblatix.ManicTime.Server.Users.WindowsDomainUsers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RenameDuplicateUsernames"))
        {
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
            var windowsUsers = users.Where(a => a.UserType == "Windows");
            // The grouping ignores case, so "Bob" and "bob" fall in the same group. Only groups
            // with two or more users are kept.
            var usersWithTheSameName = windowsUsers.GroupBy(a => a.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(a => a.Key, a => a.ToArray())
                .Where(a => a.Value.Length > 1);
            foreach (var (username, duplicateUsers) in usersWithTheSameName)
            {
                // The directory lookup runs only when the app's authentication type is "Windows".
                // Otherwise the first user in the group keeps the name.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                    ? _windowsUserFinder.Find(username)
                    : null;
                // The user whose Sid matches the directory account's UserKey keeps the name; if
                // none matches, the first user does. SingleOrDefault throws if more than one user
                // matches.
                var activeUser = windowsUser is not null
                    ? duplicateUsers.SingleOrDefault(a => a.Sid == windowsUser.UserKey) ?? duplicateUsers[0]
                    : duplicateUsers[0];
                var sid = 0;
                foreach (var user in duplicateUsers.Where(a => a.UserKey != activeUser.UserKey))
                {
                    // The suffix counter starts empty. The first renamed user becomes "bob_old",
                    // the next "bob_old1", then "bob_old2".
                    var newUsername = user.Username + "_old" + (sid == 0 ? "" : sid.ToString());
                    await _userDatabase
                        .SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey, null), cancellationToken)
                        .ConfigureAwait(false);
                    ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                    sid = sid + 1;
                }
            }
        }
    }

    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordAsync"))
        {
            // If any of the four inputs is missing, the method throws instead of returning null.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
                || string.IsNullOrEmpty(manicTimeUser.Password)
                || string.IsNullOrEmpty(manicTimeUser.Token)
                || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            // Returns null when no user matches, when the user has no stored reset secret, or when
            // the decrypted secret differs from the one supplied. SingleOrDefault throws if the
            // query returns several users.
            if (user?.PasswordResetSecret is null || TripleDesCrypto.Decrypt(user.PasswordResetSecret) != manicTimeUser.PasswordResetSecret)
            {
                return null;
            }
            // The password is hashed, while the token and cookie secret are encrypted, so both of
            // those can be decrypted again later.
            var password = _passwordHasher.HashPassword(manicTimeUser.Password);
            var refreshToken = TripleDesCrypto.Encrypt(manicTimeUser.Token);
            var cookieSecret = TripleDesCrypto.Encrypt(manicTimeUser.CookieSecret);
            ServerUser updatedUser = user.ResetPassword(password, refreshToken, cookieSecret);
            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
