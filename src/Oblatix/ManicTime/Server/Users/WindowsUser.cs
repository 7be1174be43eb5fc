/*
 * Represents a Windows account as a user source, keyed by its security identifier string, with the
 * account name as its username. Looking up details is handed to an optional function given at
 * construction, and WindowsUserFinder passes its own GetUserDetailsAsync there.
 */
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    /// <summary>
    /// Receives UserKey and the combined caller-and-timeout token.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<UserDetails?>>? _getUserDetailsBySidAsync;

    public string UserType => "Windows";
    public string UserKey { get; }
    public string Username { get; }

    public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        UserKey = securityId;
        Username = username;
        _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        if(windowsIdentity == null)
        {
            throw new ArgumentNullException(nameof(windowsIdentity));
        }
        // An identity with no user SID, such as an anonymous one, is rejected because UserKey
        // needs a SID.
        if(windowsIdentity.User == null)
        {
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
        }
        return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
    }

    /// <summary>
    /// The lookup gets a token that is cancelled by the caller or once the timeout passes,
    /// whichever comes first. For example, UserService passes 30 seconds. Without a lookup there
    /// are no details.
    /// </summary>
    public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_getUserDetailsBySidAsync == null)
        {
            return null;
        }
        using var timeoutCancellationTokenSource = new CancellationTokenSource(timeout);
        // Both token sources are disposed once the awaited lookup finishes, so the lookup must not
        // keep using the token after its task completes.
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellationTokenSource.Token);
        return await _getUserDetailsBySidAsync(UserKey, cancellationTokenSource.Token);
    }
}
