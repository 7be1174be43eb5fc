/*
 * Decides which users the current user may see, loading them from the user database and filtering
 * them by authorization. Null ids mean all users, and an empty array returns nothing without any
 * lookup. With multitenancy enabled, only the current user is ever returned. Otherwise, a holder
 * of the ViewUsers permission sees every loaded user, and anyone else sees only themselves plus
 * the team members they are authorized to view.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[] userIdsToCheck, CancellationToken cancellationToken = default)
    {
        if(userIdsToCheck?.Length == 0)
        {
            return Array.Empty<ServerUser>();
        }

        if(_multitenancySettings.Enabled)
        {
            return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId) ? new[] {_userAccessor.User} : Array.Empty<ServerUser>();
        }

        // Asking only for oneself needs no database or permission check; for example, ids [7] with
        // current user 7 returns the current user object.
        if(userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            return new[] {_userAccessor.User};
        }

        var users = userIdsToCheck == null ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false) : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);
        if(_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }

        var authorizedTeamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
        // The current user is appended so they stay visible without any team membership, and the
        // hash set drops duplicates and gives fast lookups in the filter below.
        var returnUserIds = authorizedTeamMembers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();
        // For example, requested ids [3, 5, 9] with authorized team member 5 and current user 9
        // keep users 5 and 9, if the database returned them.
        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
