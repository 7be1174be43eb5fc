/*
 * Provides admin endpoints for building tracker client deployment settings. GET returns the stored
 * deployment content after PrepareServerPassword has run on it. checkUser reports a client account
 * as Valid, Locked or Invalid, checking either the ManicTime user database or Windows credentials.
 * POST sends the deployment settings as a downloadable, indented camel-case JSON file. Every
 * action asserts the CreateSetup operation before doing anything else.
 */
#nullable enable

using System.Runtime.Versioning;
using System.DirectoryServices.AccountManagement;

using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

using Oblatix.ManicTime.Server.Results;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }
        
        [Authorize]
        [HttpGet("")]
        public DeploymentFileDto Get()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var settings = _globalAppSettings.GetSnapshot().GetDeploymentContent();

            DeploymentSettingsWriter.PrepareServerPassword(settings, true);

            return settings;
        }

        [Authorize]
        [HttpGet("checkUser")]
        public async Task<object> CheckUser([FromQuery(Name = "clientUsername")] string? clientUsername, [FromQuery(Name = "clientPassword")] string? clientPassword, [FromQuery(Name = "updateClientPassword")] bool updateClientPassword, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            try
            {
                // A null or empty username is rejected before any lookup.
                if (string.IsNullOrEmpty(clientUsername))
                {
                    return ClientValidStatus.Invalid;
                }

                if(_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime")
                {
                    // The username is lowercased before the lookup, so "Alice" and "alice" query
                    // the same key.
                    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);

                    if (users.Length == 0)
                    {
                        return ClientValidStatus.Invalid;
                    }

                    // Valid needs exactly one match with a null LockSecret, and matches that all
                    // have a LockSecret give Locked. More than one unlocked match makes
                    // SingleOrDefault throw, which the catch below turns into Invalid.
                    var user = users.SingleOrDefault(a => a.LockSecret == null);
                    return user is not null ? ClientValidStatus.Valid : ClientValidStatus.Locked;                    
                }


#pragma warning disable CA1416
                var userCreds = clientUsername.Split('\\');

                if (userCreds.Length != 2)
                {
                    return ClientValidStatus.Invalid;
                }

                // When the client password is not being updated, the password from the stored
                // deployment settings is checked instead of the query value.
                if (!updateClientPassword)
                {
                    var settings = _globalAppSettings.GetSnapshot().GetDeploymentContent();

                    DeploymentSettingsWriter.PrepareServerPassword(settings, false);

                    // If the settings or their server section is missing, the password is null.
                    clientPassword = settings?.Server?.Password;
                }

                return CheckWindowsUser(userCreds[0], userCreds[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
#pragma warning restore CA1416
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking user {user}", clientUsername);
                // Any failure is logged and reported as Invalid rather than as an error response.
                return ClientValidStatus.Invalid;
            }
        }

    [Authorize]
    [HttpPost("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        Response.ContentType = MediaTypes.ApplicationJson;
        // Setting these headers before the body is written makes the browser save the response as
        // ManicTimeTrackerSettings.json.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        var dto = _globalAppSettings.GetSnapshot().GetDeploymentContent();

        // Missing content and a missing server section are created here, so the URL default below
        // always has an object to fill.
        if (dto == null)
            dto = new DeploymentFileDto();

        var serverDto = dto.Server;

        if (serverDto == null)
            serverDto = dto.Server = new ClientSettingsServerDto();

        if (serverDto.Url == null)
            serverDto.Url = $"{Request.Scheme}://{Request.Host}";

        dto._override = "forbid";

        // Null properties are left out of the file, and property names are camel-cased.
        return Json(dto, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string? domainName, string? userName, string? userPassword)
    {
        // A domain that matches this machine's name, ignoring case, is checked against local
        // accounts; any other name is checked as a domain.
        var principalContextType = domainName.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;

        try
        {
            using var pc = new PrincipalContext(principalContextType, domainName);

            return pc.ValidateCredentials(userName, userPassword);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", userName);

            // Errors such as an unreachable domain are logged and count as a failed check.
            return false;
        }
    }
}
