using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;

namespace Oblatix.ManicTime.Server.Users;

public static class TimelineRetentionTask
{
    /// <summary>
    /// Takes a deleted user out of the retention of timelines: it holds no role, so no retention
    /// rights, any more.
    /// </summary>
    public static async Task RemoveUser(int userId, IUserContextScopeFactory userContextScopeFactory, ServerRoleDatabase serverRoleDatabase, ILogger logger, CancellationToken cancellationToken)
    {
        await serverRoleDatabase.RemoveUserFromAllServerRolesAsync(userId, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("User {UserId} removed from timeline retention.", userId);
    }
}
