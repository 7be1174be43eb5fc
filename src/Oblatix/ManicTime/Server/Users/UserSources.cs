using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Users;
using Polly;

namespace Oblatix.ManicTime.Server.Users;

public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityIdentifier);

    WindowsUserSearchResult FindUsers((string? Sid, string Username)[] users);
}

public record struct WindowsUserSearchDetails(string FullUsername, string DisplayName, string? Email);

/// <summary>
/// The Windows accounts found for a list of security identifiers and user names.
/// </summary>
public sealed class WindowsUserSearchResult : IDisposable
{
    private readonly Dictionary<(string?, string), WindowsUserSearchDetails> _results = new();

    public void Add(string? sid, string username, WindowsUserSearchDetails details) => _results[(sid, username)] = details;

    public WindowsUserSearchDetails? GetResult(string? sid, string username)
        => _results.TryGetValue((sid, username), out var details) ? details : null;

    public void Dispose() => _results.Clear();
}

public enum ServerUserSource
{
    Local,
    Windows,
}

public static class UserSourceFactory
{
    /// <summary>
    /// Users of the built-in type are local to the server; the others come from Windows.
    /// </summary>
    public static ServerUserSource Create(ServerUser user) => user.Source == UserLoginSource.ManicTimeServer ? ServerUserSource.Local : ServerUserSource.Windows;
}

public record BuiltInUserDetails(string Username);

/// <summary>
/// Accounts the server itself owns, known by fixed GUIDs; this server defines none.
/// </summary>
public static class BuiltInUsers
{
    private static readonly Dictionary<Guid, string> Usernames = new();

    public static bool TryCreateBuiltInUserDetails(Guid userGuid, out BuiltInUserDetails details)
    {
        details = new BuiltInUserDetails(Usernames.GetValueOrDefault(userGuid, ""));
        return Usernames.ContainsKey(userGuid);
    }
}

public static class UserGuidConverter
{
    /// <summary>
    /// A user from Active Directory keeps the GUID of its directory object, a version 1 GUID;
    /// the server gives its own users random (version 4) ones.
    /// </summary>
    public static bool IsAdUserGuid(Guid userGuid) => userGuid.Version == 1;
}

[SupportedOSPlatform("windows")]
public static class AccountNameOrSidConverter
{
    public static string? ConvertToSidOrNull(string accountName)
    {
        try
        {
            return new NTAccount(accountName).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (SystemException)
        {
            return null;
        }
    }
}

public static class AsyncPolicyFactory
{
    /// <summary>
    /// Retries a failed database write three times, waiting a little longer each time.
    /// </summary>
    public static IAsyncPolicy Create() => Policy.Handle<Exception>().WaitAndRetryAsync(3, attempt => TimeSpan.FromMilliseconds(100 * attempt));
}

public static class UserFinder
{
    /// <summary>
    /// Makes the user an alias of the user with the given name, with the e-mail when one is given,
    /// and archived when asked.
    /// </summary>
    public static Task UpdateUserAliasAsync(IUserDatabase userDatabase, ServerUser user, string aliasOf, string? email, bool archive,
        IAsyncPolicy retryPolicy, CancellationToken cancellationToken)
    {
        var alias = (archive ? user.Archive() : user) with { AliasOf = aliasOf, Email = email ?? user.Email };
        return userDatabase.UpdateAsync(alias, retryPolicy, cancellationToken);
    }
}
