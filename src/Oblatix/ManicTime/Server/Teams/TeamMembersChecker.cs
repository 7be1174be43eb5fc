/*
 * Finds the users that the current user may act on through team membership, for a given operation.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker
{
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserAccessor _userAccessor;

    public TeamMembersChecker(TeamDatabase teamDatabase, IUserAccessor userAccessor)
    {
        _teamDatabase = teamDatabase;
        _userAccessor = userAccessor;
    }

    /// <summary>
    /// The other members of the teams on which the current user holds the operation.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = _userAccessor.User.UserId;
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // A team counts only when the current user's own membership lists the operation, and a
        // null Operations counts as none. A member of several such teams appears once per team,
        // while the current user is left out.
        return teams
            .Where(team => team.Members.Any(a => a.UserId == userId && a.Operations?.Contains(operation) == true))
            .SelectMany(team => team.Members)
            .Where(a => a.UserId != userId)
            .ToArray();
    }
}
