using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Polly;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// The user name with the first number suffix that no other user has; with
    /// avoidServerUsers the users of the built-in type count too.
    /// </summary>
    private string GetUniqueUsername(string username, bool avoidServerUsers)
    {
        var taken = _userDatabase.GetAllUsersAsync(CancellationToken.None).GetAwaiter().GetResult()
            .Where(a => avoidServerUsers || a.Source != UserLoginSource.ManicTimeServer)
            .Select(a => a.Username)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var index = 1;
        while (taken.Contains($"{username}_{index}"))
        {
            index++;
        }
        return $"{username}_{index}";
    }

    /// <summary>
    /// Moves the team memberships of a user to the user it became an alias of.
    /// </summary>
    private async Task ReplaceUserInEntitiesAsync(ServerUser target, ServerUser alias, IAsyncPolicy retryPolicy, CancellationToken cancellationToken)
    {
        foreach (var team in await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (team.Members.Any(a => a.UserId == alias.UserId))
            {
                var members = team.Members.Select(a => a.UserId == alias.UserId ? a with { UserId = target.UserId } : a).DistinctBy(a => (a.UserId, a.EnvironmentId)).ToArray();
                await retryPolicy.ExecuteAsync(ct => _teamDatabase.SaveAsync(team with { Members = members }, ct), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
