/*
 * Tests whether a team can be a user's primary team.
 */
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    public static bool CanBePrimaryTeamForUser(this Team team, int userId)
    {
        // Only a membership with no EnvironmentId counts; an empty Members list gives false.
        return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
    }
}
