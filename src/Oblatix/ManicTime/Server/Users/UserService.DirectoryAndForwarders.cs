/*
 * Builds user sources, refreshes a stored user from Active Directory and removes a user's
 * work-time settings and timelines. The directory refresh copies mail, display name and the
 * disabled flag onto the user and saves it. It logs and swallows any failure. The public license
 * and permission checks forward unchanged to HasAvailableSeatsAsync, GetUsersAllowedOperations and
 * HasPermissionAsync.
 */
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{ 
    /// <summary>
    /// Every argument, including null optional ones, goes to ManicTimeUser in the same order.
    /// </summary>
    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    /// <summary>
    /// Marked Windows-only because PrincipalContext and DirectoryEntry come from
    /// System.DirectoryServices.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("UpdateUserDetailsFromActiveDirectoryAsync started for user {Username}", user.Username);
            // ContextType.Domain with no name binds to the domain of the machine running the
            // server.
            using var pc = new PrincipalContext(ContextType.Domain);
            // FindByIdentity returns null for an unknown name, so the null check below then skips
            // the save.
            using var up = UserPrincipal.FindByIdentity(pc, user.Username);

            if (up?.GetUnderlyingObject() is DirectoryEntry de)
            {
                // Missing, empty or non-string values keep the user's current email and display
                // name.
                if (de.Properties.Contains("mail"))
                {
                    var email = de.Properties["mail"].Value as string;
                    if (!string.IsNullOrEmpty(email))
                        user.Email = email;
                }

                if (de.Properties.Contains("displayName"))
                {
                    var displayName = de.Properties["displayName"].Value as string;
                    if (!string.IsNullOrEmpty(displayName))
                        user.DisplayName = displayName;
                }

                if (de.Properties.Contains("userAccountControl"))
                {
                    // Bit 0x0002 is the account-disabled flag: 514 (512 | 2) sets Deleted, while
                    // 512 leaves it as is. Deleted is never cleared here.
                    var userAccountControl = de.Properties["userAccountControl"].Value as int?;
                    const int acccountDisabledControl = 0x0002;
                    if (userAccountControl != null && (userAccountControl.Value & acccountDisabledControl) == acccountDisabledControl)
                        user.Deleted = true;
                }

                // Saves whenever a DirectoryEntry was found, even if no field changed.
                await _userDatabase.SaveAsync(user, cancellationToken);
            }

            _logger.LogDebug("UpdateUserDetailsFromActiveDirectoryAsync completed for user {Username}", user.Username);
        }
        catch (Exception e)
        {
            // Every exception, cancellation included, ends here, so callers cannot tell that the
            // update failed.
            _logger.LogWarning(e, "Active direcoty user data update error for user {Username}.", user.Username);
        }
    }
    
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Runs in sequence, so if the work-time cleanup throws, the timelines are not deleted.
        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken);
        await DeleteUserTimelinesAsync(user.UserId, cancellationToken);
    }
    
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        return await HasAvailableSeatsAsync(cancellationToken);
    }
    
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        return await GetUsersAllowedOperations(users, currentUserId, cancellationToken);
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        return await HasPermissionAsync(serverUserOperation, currentUserId, user, cancellationToken);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        await CleanWorkTimeAsync(userId, cancellationToken);
    }
}
