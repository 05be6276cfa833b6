/*
 * Loads one stored user through the user database, applies a change through a method on that
 * record, and saves it back, returning the saved user or null when no update happens. Unlocking
 * and hard password reset both hash the new password and encrypt the token and cookie secret with
 * TripleDesCrypto before storing them. Unlocking also requires the caller's lock secret to equal
 * the decrypted stored one. Recording a mail error throws, rather than returning null, when the
 * user is missing or in the wrong state.
 */
using Oblatix.ManicTime.Server.Users.UserQuery;
using Oblatix.ManicTime.Server.Users.UserSession;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService: IUserService
{
    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(UnlockUserAsync)}");

        // The cast throws InvalidCastException for any other source type, and all four values must
        // be non-empty before the database is queried.
        var manicTimeUser = (ManicTimeUser) user;

        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        var matches = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault gives null when the type-and-key query finds nothing and throws if it
        // finds more than one user.
        var match = matches.SingleOrDefault();

        // A user without a stored lock secret is not treated as locked, so the method returns null
        // and saves nothing.
        if (match is {LockSecret: not null})
        {
            // The stored lock secret is kept encrypted, so it is decrypted and compared with the
            // plain value from the caller; on a mismatch the method returns null without saving.
            if (TripleDesCrypto.Decrypt(match.LockSecret) != manicTimeUser.LockSecret)
            {
                return null;
            }

            // The password is hashed one way, while the token and cookie secret are encrypted so
            // that they can be decrypted later, as the lock secret is above.
            var password = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = TripleDesCrypto.Encrypt(manicTimeUser.Token);
            var cookieSecret = TripleDesCrypto.Encrypt(manicTimeUser.CookieSecret);
            var updatedUser = match.Unlock(password, token, cookieSecret);

            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }

        return null;
    }

    public async Task<ServerUser> ResetPasswordHardAsync(
        ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordHardAsync)}");

        if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }
        var matches = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        var match = matches.SingleOrDefault();
        // No lock secret check is done here, so any user found by type and key is reset.
        if (match != null)
        {
            var password = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = TripleDesCrypto.Encrypt(manicTimeUser.Token);
            var cookieSecret = TripleDesCrypto.Encrypt(manicTimeUser.CookieSecret);
            var updatedUser =
                match.ResetPasswordHard(password, token, cookieSecret);

            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }

        return null;
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(SetMailErrorAsync)}");

        var matches = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        var match = matches.SingleOrDefault();

        // A missing user throws here, while SetPrimaryTeamAsync returns null in the same case.
        if (match == null)
        {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        if (match.UserType != "ManicTime")
        {
            throw new InvalidOperationException("Invalid user type");
        }

        // A user with an empty lock secret is rejected, so the mail error is recorded only for
        // users who still hold one.
        if (string.IsNullOrEmpty(match.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }

        match = match.SetMailError(mailError);

        await _userDatabase.SaveAsync(match, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(SetPrimaryTeamAsync)}");

        var matches = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
        var match = matches.SingleOrDefault();

        if (match == null)
        {
            return null;
        }

        // The nullable team id is passed on unchanged, and the record returned by SaveAsync is
        // what the caller gets.
        match = match.SetPrimaryTeamId(primaryTeamId);

        return await _userDatabase.SaveAsync(match, cancellationToken).ConfigureAwait(false);
    }
}
