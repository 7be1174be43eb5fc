/*
 * Seeds the first administrator at startup from the administrator username and password settings.
 * StartAsync reads one settings snapshot and does nothing when either value is empty or a user
 * with that name already exists, so later starts neither add a second user nor change an existing
 * password. Otherwise it creates the user locked, unlocks it with the configured password, and
 * adds the returned user's ID to the administrators role. Every path returns Ok, so this service
 * never stops startup by its result.
 */
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Creates the administrator that the settings name (administrator.username, .password) when no
/// such user exists, and puts it in the administrators role.
/// </summary>
public class AdministratorStartupService : IStartupService
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IUserService _userService;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TokenGenerator _tokenGenerator;
    private readonly ILogger<AdministratorStartupService> _logger;

    public AdministratorStartupService(GlobalAppSettings appSettings, IUserService userService, ServerRoleDatabase serverRoleDatabase, TokenGenerator tokenGenerator, ILogger<AdministratorStartupService> logger)
    {
        _appSettings = appSettings;
        _userService = userService;
        _serverRoleDatabase = serverRoleDatabase;
        _tokenGenerator = tokenGenerator;
        _logger = logger;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var settings = _appSettings.GetSnapshot();
        var username = settings.Get<string>("administrator.username");
        var password = settings.Get<string>("administrator.password");
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)
            || await _userService.GetAsync(_userService.CreateUserSource(username), cancellationToken).ConfigureAwait(false) != null)
        {
            return StartupServiceStartResult.Ok;
        }

        // The same lock secret goes into the create call and the unlock call below; the unlock
        // source is built with it again rather than with a new one.
        var lockSecret = _tokenGenerator.Generate();
        await _userService.CreateUserAsync(_userService.CreateUserSource(username, username, lockSecret: lockSecret), cancellationToken).ConfigureAwait(false);
        // The unlock source carries the configured password and two freshly generated tokens; the
        // user it returns supplies the ID for the role.
        var user = await _userService.UnlockUserAsync(_userService.CreateUserSource(username, username, password, _tokenGenerator.Generate(), _tokenGenerator.Generate(), lockSecret), cancellationToken).ConfigureAwait(false);
        // AddUserToAdministratorsAsync creates the role document when it is missing and drops a
        // repeated ID, so this works on an empty role store.
        await _serverRoleDatabase.AddUserToAdministratorsAsync(user!.UserId, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Administrator {Username} created.", username);
        return StartupServiceStartResult.Ok;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
