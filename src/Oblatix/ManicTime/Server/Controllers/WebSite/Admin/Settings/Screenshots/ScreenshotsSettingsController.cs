/*
 * Serves the admin UI endpoint that reads and writes the global screenshot settings. Both actions
 * first assert the EditScreenshotsSettings operation on the caller's token. Under OpenIdConnect
 * authentication, GET returns only the enabled flag and POST changes nothing. Otherwise GET also
 * returns the directory and keep-days, and POST writes through a global-scope updater whose
 * changes are stored only when CommitAsync is called.
 */
#nullable enable

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly GlobalAppSettings _globalAppSettings;

        public ScreenshotsSettingsController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
        }

        [HttpGet("")]
        public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            var settings = _globalAppSettings.GetSnapshot();

            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

            var screenshotsSettings = settings.GetScreenshotsSettings();

            // Dir and KeepDays are filled only here, so OpenIdConnect callers get them as null.
            if (settings.AuthenticationType() != "OpenIdConnect")
            {
                return new ScreenshotsSettingsViewModel
                {
                    Enabled = screenshotsSettings.Enabled,
                    KeepDays = screenshotsSettings.KeepDays,
                    Dir = screenshotsSettings.Dir
                };
            }

            return new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled
            };
        }

        [HttpPost("")]
        public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

            // Under OpenIdConnect the request still completes normally but writes nothing, so the
            // caller sees no error.
            if(_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                if (screenshotsEnabled)
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                    // Enabling replaces the whole settings object: a default path is stored as a
                    // null dir, keepDays is set to null, and daysLimitValue is passed through even
                    // when it is null.
                    updater.SetScreenshotsSettings(new ScreenshotsSettings(enabled: true, dir: isPathDefault ? null : path, keepDays: null, daysLimitValue: daysLimitValue, showInGui: true));
                    // The updater is disposed when this block ends; the using declaration keeps it
                    // open until after the commit.
                    await updater.CommitAsync(CancellationToken.None);
                }
                else
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                    // Disabling calls SetScreenshotsEnabled alone instead of building a new
                    // settings object, so no dir or limits are passed.
                    updater.SetScreenshotsEnabled(screenshotsEnabled);
                    await updater.CommitAsync(CancellationToken.None);
                }
            }
        }
}
