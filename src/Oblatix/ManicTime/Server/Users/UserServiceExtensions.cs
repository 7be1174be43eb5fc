/*
 * Gets one user's allowed operations by passing a one-element array to the batch overload and
 * returning the single entry's value; Single throws unless exactly one entry comes back.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
    {
        var allowedOperationsForUsers = await userService.GetAllowedOperationsAsync(new[] {user}, currentUserId, cancellationToken).ConfigureAwait(false);
        return allowedOperationsForUsers.Single().Value;
    }
}
