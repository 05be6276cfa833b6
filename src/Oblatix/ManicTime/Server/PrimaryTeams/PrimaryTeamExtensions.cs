/*
 * Reports whether a team can be a user's primary team. This is true only when some member entry
 * has that user id and a null environment id; a team with no members gives false.
 */
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public static class PrimaryTeamExtensions
    {
        public static bool CanBePrimaryTeamForUser(this Team team, int userId)
        {
            return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
        }
    }
}
