/*
 * Groups items by the primary team of a related user. Items whose team can't be resolved are
 * dropped rather than gathered under a null key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    /// <summary>
    /// The lambda gives null when the user is null, has no PrimaryTeamId, or that id is missing
    /// from teamById; the overload below then filters those items out.
    /// </summary>
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
    {
        return source.GroupByPrimaryTeam(a =>
        {
            var user = getUser(a);
            if (user is { PrimaryTeamId: not null })
            {
                return teamById.GetValueOrDefault(user.PrimaryTeamId.Value);
            }

            return null;
        });
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, Team> getPrimaryTeam)
    {
        return source
            .Select(a => new
            {
                Item = a,
                Team = getPrimaryTeam(a),
            })
            .Where(a => a.Team != null)
            .GroupBy(a => a.Team, a => a.Item);
    }
}
