using Oblatix.ManicTime.Server.Users.WindowsDomainUsers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Finds Windows users; its members run on Windows only.
/// </summary>
public interface IWindowsUserFinder
{
    WindowsUser Find(string username);

    WindowsUser FindBySecurityId(string securityIdentifier);

    /// <summary>
    /// The Windows details of each source found by its username; a source not found has no result.
    /// </summary>
    Task<WindowsUserFinding[]> FindManyAsync(IUserSource[] userSources, CancellationToken cancellationToken);
}
