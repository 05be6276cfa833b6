using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Users;

public enum ServerUserOperation
{
    Delete,
    Activate,
    Deactivate,
    ResetPassword
}

/// <summary>
/// What the current user may do to a user: delete and deactivate others, activate an archived
/// user while a licence seat is free, and reset the password of password users when the server
/// signs in with passwords.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool canAddNewActiveUser)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.UserId != currentUserId)
        {
            operations.Add(ServerUserOperation.Delete);
            if (!user.Archived)
            {
                operations.Add(ServerUserOperation.Deactivate);
            }
        }

        if (user.Archived && canAddNewActiveUser)
        {
            operations.Add(ServerUserOperation.Activate);
        }

        if (authenticationType == "ManicTime" && user.UserType == "ManicTime")
        {
            operations.Add(ServerUserOperation.ResetPassword);
        }

        return operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => userBuilder.Build(user);

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => Build(user);
}

/// <summary>
/// Answers what the current user may do to stored users.
/// </summary>
public class UserPermissionManager(UsersAllowedOperationsBuilder builder, IUserDatabase userDatabase)
{
    public Task<Result<Dictionary<int, IReadOnlySet<ServerUserOperation>>>> GetAllowedOperationsAsync(Dictionary<int, ServerUser> users,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new Result<Dictionary<int, IReadOnlySet<ServerUserOperation>>>(users.ToDictionary(x => x.Key, x => builder.Build(x.Value))));

    public async Task<Result<bool>> CheckAllowedOperationsAsync(int userId, ServerUserOperation operation, CancellationToken cancellationToken = default)
    {
        var user = (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        return new Result<bool>(user != null && builder.Build(user).Contains(operation));
    }
}

public record GetOrCreateUserResult(ServerUser User, TeamUser[] Teams, bool IsNewUser);

public record UserList(IReadOnlyList<ServerUser> Users);
