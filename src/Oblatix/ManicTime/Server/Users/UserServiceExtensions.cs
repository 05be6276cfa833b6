/*
 * Wraps the batch GetAllowedOperationsAsync for one user and returns that user's operation set;
 * Single throws unless the batch yields exactly one entry.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions {
  public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService,
    ServerUser user, int currentUserId, CancellationToken cancellationToken = default) {
    var result = await userService.GetAllowedOperationsAsync(new[] {user}, currentUserId, cancellationToken).ConfigureAwait(false);
    return result.Single().Value;
  }
}
