/*
 * Resolves Windows accounts by name or by security identifier and fetches their display name and
 * email through directory principal lookups. Both names and SIDs become an IdentityReference,
 * which is then translated to an account name. Every WindowsUser created here gets this class's
 * GetUserDetailsAsync as its detail lookup. Details are searched on the local machine first and
 * then in the domain, and failed detail lookups are logged and give null.
 */
using System.Collections.Concurrent;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    public WindowsUser? Find(string username)
    {
        string searchUsername = username.Contains('\\') || username.Contains('@') ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
        var ntAccount = new NTAccount(searchUsername);

        try
        {
            var securityIdentifier = ntAccount.Translate(typeof(SecurityIdentifier));
            return FindByIdentityReference(securityIdentifier);
        }
        catch(SystemException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public WindowsUser? FindBySecurityId(string securityIdentifier)
    {
        // Expects a well-formed SID string, because the SecurityIdentifier constructor throws on
        // one that isn't.
        return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    /// <summary>
    /// Looks each user up by its security identifier, or by its name when it has none.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public WindowsUserSearchResult FindUsers((string? Sid, string Username)[] users)
    {
        var result = new WindowsUserSearchResult();
        foreach (var (sid, username) in users)
        {
            var windowsUser = sid != null ? FindBySecurityId(sid) : Find(username);
            if (windowsUser != null)
            {
                // Blocks on the async lookup without cancellation, so each user that is found
                // costs up to two directory queries run one after the other.
                var details = GetUserDetailsAsync(windowsUser.UserKey, CancellationToken.None).GetAwaiter().GetResult();
                // The display name falls back to the account name when no details or no name are
                // found, and the sid and username go to Add exactly as given.
                result.Add(sid, username, new WindowsUserSearchDetails(windowsUser.Username, details?.Name ?? windowsUser.Username, details?.Email));
            }
        }
        return result;
    }

    [SupportedOSPlatform("windows")]
    public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        // Runs the blocking directory calls on the thread pool. A cancellation raised inside is
        // caught by the general handler below, logged, and returns null rather than a cancelled
        // task.
        return Task.Run(() =>
        {
            try
            {
                var contextTypes = new[] {ContextType.Machine, ContextType.Domain};
                foreach(var contextType in contextTypes)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var userDetails = GetUserDetails(securityIdentifier, contextType);

                    cancellationToken.ThrowIfCancellationRequested();

                    // A principal without a name counts as not found, and the next context type is
                    // tried.
                    if(userDetails?.Name != null)
                    {
                        return userDetails;
                    }
                }
            }
            catch(Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
            return null;
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private UserDetails? GetUserDetails(string securityIdentifier, ContextType contextType)
    {
        try
        {
            // Each call opens and disposes its own context, and errors give null so that the
            // caller moves on to the next context type.
            using var context = new PrincipalContext(contextType);
            using var user = UserPrincipal.FindByIdentity(context, securityIdentifier);
            if(user != null)
            {
                return new UserDetails(user.DisplayName ?? user.Name, user.EmailAddress);
            }
        }
        catch(Exception exception)
        {
            ApplicationLog.WriteError(exception);
        }
        return null;
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
    {
        try
        {
            // A SID with no matching account maps to no user, and the SID string becomes the
            // UserKey.
            var ntAccount = identityReference.Translate(typeof(NTAccount));
            return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetUserDetailsAsync);
        }
        catch(IdentityNotMappedException)
        {
            return null;
        }
    }
}
