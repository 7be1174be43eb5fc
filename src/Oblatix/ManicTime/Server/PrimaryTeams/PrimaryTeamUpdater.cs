/*
 * Brings each user's primary team into line with the teams. UpdateAsync loads all teams once and
 * then walks every user, keeping a valid primary team, choosing a replacement otherwise, and
 * writing through the user service only when the ID changes.
 */
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Gives each user a primary team that may be its primary team, and clears one that may not.
/// </summary>
public class PrimaryTeamUpdater
{
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserService _userService;

    public PrimaryTeamUpdater(TeamDatabase teamDatabase, IUserDatabase userDatabase, IUserService userService)
    {
        _teamDatabase = teamDatabase;
        _userDatabase = userDatabase;
        _userService = userService;
    }

    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            // A user whose current primary team still exists and still accepts them is left alone,
            // even when an earlier team in the list would also fit.
            var current = teams.FirstOrDefault(a => a.Id == user.PrimaryTeamId);
            if (current != null && current.CanBePrimaryTeamForUser(user.UserId))
            {
                continue;
            }

            // Otherwise the first accepting team in list order is chosen, or null when none
            // accepts. A deleted team with no replacement clears the ID, while a user who already
            // has no team and fits none is not written.
            var primaryTeamId = teams.FirstOrDefault(a => a.CanBePrimaryTeamForUser(user.UserId))?.Id;
            if (primaryTeamId != user.PrimaryTeamId)
            {
                await _userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
