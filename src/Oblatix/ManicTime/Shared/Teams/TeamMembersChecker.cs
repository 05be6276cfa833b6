using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// What team membership allows: members of a team may see the other members (ShowAllUsers
/// within their teams), and nothing more.
/// </summary>
public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default)
    {
        var userId = userAccessor.User.UserId;
        if (operation != Operation.ShowAllUsers)
        {
            return [];
        }

        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(x => x.Members.Any(m => m.UserId == userId))
            .SelectMany(x => x.Members)
            .Where(x => x.UserId != userId)
            .ToArray();
    }
}
