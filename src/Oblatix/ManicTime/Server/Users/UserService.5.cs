using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DesktopServices;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> GetAsync(
        IUserSource userSource,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.GetAsync");

        var queryBuilder = UserDatabaseQuery
            .All
            .WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

        var resultUsers = await _userDatabase
            .GetAsync(queryBuilder, cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault throws if more than one stored user has this type and key, so that pair
        // is expected to be unique.
        return resultUsers.SingleOrDefault();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
        IUserSource userSource,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");

        // The lock is keyed per user type and key, so two concurrent first sign-ins for the same
        // user cannot both miss the lookup and create two rows; the lookup must stay inside the
        // lock.
        using var __ = await _getOrCreateUserLock.LockAsync(
                UserTypeAndKey.Format(userSource.UserType, userSource.UserKey),
                cancellationToken
            )
            .ConfigureAwait(false);

        var queryBuilder = UserDatabaseQuery
            .All
            .WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

        var resultUsers = await _userDatabase
            .GetAsync(queryBuilder, cancellationToken)
            .ConfigureAwait(false);

        // More than one match throws here rather than picking one.
        var result = resultUsers.SingleOrDefault();

        if (result == null)
        { // There was no user with the wanted id. We need to create new user.
            if (userSource.GetType() == typeof(ManicTimeUser))
            {   // ManicTime users are not created automatically.
                throw new UserNotFoundException();
            }

            using var ___ = Profiler.Task("CreateUser");

            // Details are fetched with a ten-second limit; missing details leave the name empty
            // and the email null.
            var userDetails = await userSource
                .GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

            var newServerUser = ServerUser.CreateNew(
                userType: userSource.UserType,
                userKey: userSource.UserKey,
                username: userSource.Username ?? "",
                name: userDetails?.Name ?? "",
                email: userDetails?.Email
            );

            // When the licence limit is reached the user is still created and saved, but archived,
            // so the sign-in source maps to a stored user either way.
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(
                    cancellationToken
                )
                .ConfigureAwait(false);

            if (!isUserCountBelowLicenseLimit)
            {
                newServerUser = newServerUser.Archive();
            }

            result = await _userDatabase
                .SaveAsync(newServerUser, cancellationToken)
                .ConfigureAwait(false);

            // The false flag marks a newly created user; an existing user gets true below.
            return new GetOrCreateUserResult(result, false);
        }

        // A null source username is stored as an empty string, so this comparison uses the same
        // mapping to avoid a save on every call.
        if (result.Username != (userSource.Username ?? ""))
        {
            result = await _userDatabase
                .SaveAsync(result.Update(userSource.Username ?? "", result.Name, result.UserKey), cancellationToken)
                .ConfigureAwait(false);
        }
        return new GetOrCreateUserResult(result, true);
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>>
        GetAllowedUserOperations(
            IEnumerable<ServerUser> users,
            int currentUserId,
            CancellationToken cancellationToken = default)
    {
        var globalAppSettings = _globalAppSettings.GetSnapshot();

        var authenticationType = globalAppSettings.AuthenticationType();

        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(
                cancellationToken
            )
            .ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(
                authenticationType,
                currentUserId,
                canAddNewActiveUser: isUserCountBelowLicenseLimit));

        // ToDictionary throws if the same user id appears twice in the input.
        return users.ToDictionary(a => a.UserId, usersOperationBuilder.Build);
    }
}
