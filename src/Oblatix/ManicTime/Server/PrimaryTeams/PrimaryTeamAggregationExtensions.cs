/*
 * Groups items by the primary team of a user taken from each item, looking up the team by id in a
 * supplied dictionary. Items are dropped, not grouped under null, when the user is null, has no
 * primary team id, or has an id missing from the dictionary. The second overload takes any team
 * selector and applies the same null filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public static class PrimaryTeamAggregationExtensions
    {
        public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source,
            Func<T, ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
        {
            return source.GroupByPrimaryTeam(a => GetPrimaryTeam(a, getUser, teamById));
        }

        public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team> getPrimaryTeam)
        {
            return source
                .Select(a => (Item: a, Team: getPrimaryTeam(a)))
                .Where(a => a.Team != null)
                .GroupBy(a => a.Team, a => a.Item);
        }

        private static Team GetPrimaryTeam<T>(T aggregation, Func<T, ServerUser> getUser, IReadOnlyDictionary<int, Team> teamsByIds)
        {
            var user = getUser(aggregation);
            if (user?.PrimaryTeamId == null)
            {
                return null;
            }

            return teamsByIds.GetValueOrDefault(user.PrimaryTeamId.Value);
        }
    }
}
