/*
 * Refreshes a stored user's username, display name and email from the Windows account that matches
 * the user's key, but only when the app uses Windows authentication. The detail lookup is bounded
 * by a 30-second timeout, and the user is saved only when some value differs.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
    {
        using var profilingTask = Profiler.Task(nameof(UserService) + "." + nameof(UpdateNameFromActiveDirectory));

        // The user key is treated as a security identifier; for any other authentication type, or
        // an account that cannot be mapped, nothing changes.
        var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
        if(windowsUser == null)
        {
            return;
        }
        
        var windowsUserDetails = await windowsUser.GetUserDetailsAsync(timeout: TimeSpan.FromSeconds(30), cancellationToken: cancellationToken);
        // A missing name or email never counts as a change, but a different username always does,
        // so a renamed account with the same name and email is still saved.
        if((windowsUserDetails?.Name != null && user.DisplayName != windowsUserDetails.Name)
           || user.Username != windowsUser.Username
           || (windowsUserDetails != null && windowsUserDetails.Email != null && user.Email != windowsUserDetails.Email))
        {
            // Null detail values keep the stored ones, and the user key is passed through
            // unchanged.
            await _userDatabase.SaveAsync(user.Update(username: windowsUser.Username,
                                                      displayName: windowsUserDetails?.Name ?? user.DisplayName,
                                                      userKey: user.UserKey,
                                                      email: windowsUserDetails?.Email ?? user.Email), cancellationToken)
                               .ConfigureAwait(false);
        }
    }
}
