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
