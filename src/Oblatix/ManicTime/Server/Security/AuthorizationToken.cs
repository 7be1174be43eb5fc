using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    ViewUsers,
    EditSettings,
    EditScreenshotsSettings,
    CreateSetup,
    EditTimelines,
}

/// <summary>
/// The operations the signed-in user holds.
/// </summary>
public class AuthorizationToken
{
    public static readonly AuthorizationToken NotSet = new([]);

    private readonly IReadOnlySet<Operation> _operations;

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        _operations = operations.ToHashSet();
    }

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    /// <summary>
    /// Throws UnauthorizedAccessException, which the pipeline answers with 403.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
        }
    }
}

public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] SettingsScopes);

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);
}

public interface IUserAccessor
{
    ServerUser User { get; }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// Sets the user context of the current call flow until the scope is disposed; the settings of the
/// flow then layer the context's scopes over the global one.
/// </summary>
public class UserContextScopeFactory : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
    private static readonly AsyncLocal<UserContext?> Current = new();

    public ServerUser User => Current.Value?.User ?? throw new InvalidOperationException("No user context is set.");

    public AuthorizationToken Token => Current.Value?.Token ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext userContext)
    {
        var previous = Current.Value;
        var previousScopes = GlobalAppSettings.CurrentScopes.Value;
        Current.Value = userContext;
        GlobalAppSettings.CurrentScopes.Value = userContext.SettingsScopes;
        return new Scope(() =>
        {
            Current.Value = previous;
            GlobalAppSettings.CurrentScopes.Value = previousScopes;
        });
    }

    private sealed class Scope(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
