using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Gives each user whose primary team is missing or no longer allowed the first team that may be
/// its primary team, or none.
/// </summary>
public class PrimaryTeamUpdater(TeamDatabase teamDatabase, IUserDatabase userDatabase)
{
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var user in await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            var primaryTeam = teams.FirstOrDefault(x => x.TeamId == user.PrimaryTeamId);
            if (primaryTeam?.CanBePrimaryTeamForUser(user.UserId) == true)
            {
                continue;
            }
            var primaryTeamId = teams.FirstOrDefault(x => x.CanBePrimaryTeamForUser(user.UserId))?.TeamId;
            if (primaryTeamId != user.PrimaryTeamId)
            {
                await userDatabase.SaveAsync(user.SetPrimaryTeamId(primaryTeamId), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
