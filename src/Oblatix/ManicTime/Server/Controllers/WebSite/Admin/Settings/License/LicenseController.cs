/*
 * Serves the admin license endpoints under ui-api/license, and every action first checks the
 * EditSettings operation. GET reads the stored license through the loader and flattens it into a
 * view model. GET check validates a typed-in name and key through the status provider without
 * storing anything. POST builds a key from the form and passes it to the sync service to store.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly ILicenseStatusProvider _licenseDataProvider;
        private readonly LicenseLoader _licenseReader;
        private readonly LicenseSyncService _licenseWriter;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        /// <summary>
        /// The three license services are resolved from the container at construction.
        /// GetRequiredService throws if any of them is not registered.
        /// </summary>
        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<ILicenseStatusProvider>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseLoader>();
            _licenseWriter = serviceProvider.GetRequiredService<LicenseSyncService>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel Get()
        {
            // A caller without EditSettings gets a null body, which is the same response as when
            // no license is stored.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            {
                return null;
            }

            var licenseInfo = _licenseReader.GetLicense();
            if (licenseInfo == null)
            {
                return null;
            }

            // For a local trial only the type and the user limit are filled in. Name, key, date
            // and hash stay null.
            if (licenseInfo.Key.Format == LicenseKeyFormat.LocalTrial)
            {
                return new LicenseViewModel() { LicenseType = "trial", Quantity = licenseInfo.Value.MaxUsers };
            }

            // ExpiryDate becomes a DateTime at the start of that day through TimeOnly.MinValue. A
            // null expiry stays null.
            var result = new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = licenseInfo.Key.Payload,
                LicenseKey = licenseInfo.Key.Signature,
                FreeUpgradeExpirationDate = licenseInfo.Value.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                Quantity = licenseInfo.Value.MaxUsers,
                LicenseKeyHash = licenseInfo.Value.Edition
            };

            return result;
        }

        [Authorize]
        [HttpGet("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            {
                return LicenseCheckResult.Null;
            }

            try
            {
                // Surrounding whitespace in the name and key is removed before the check, and null
                // inputs stay null. A null status from the provider is reported as an invalid key.
                var result = _licenseDataProvider.GetLicenseStatus(licenseName?.Trim(), licenseKey?.Trim());
                if (result == null)
                    return LicenseCheckResult.InvalidLicenseKey;
                if (result.IsActive)
                    return LicenseCheckResult.Expired;
                // On success the error is null, and the result carries the expiry at the start of
                // its day and the user limit.
                return new LicenseCheckResult(null, result.ExpiryDate?.ToDateTime(TimeOnly.MinValue), result.MaxUsers);
            }
            catch (SHA1EncryptionNotSupportedException)
            {
                // This exception is turned into its own error code instead of propagating to the
                // caller.
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            LicenseKey licenseKey;
            // Only "license" and "trial" lead to a write, and choosing trial stores
            // LicenseKey.Empty. Any other type returns without saving anything.
            switch (viewModel.LicenseType)
            {
                case "license":
                    licenseKey = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                case "trial":
                    licenseKey = LicenseKey.Empty;
                    break;
                default:
                    return;
            }

            await _licenseWriter.SetLicenseAsync(licenseKey, cancellationToken);
        }
    }

    /// <summary>
    /// Request body for POST. LicenseName and LicenseKey are read only when LicenseType is
    /// "license".
    /// </summary>
    public class LicensePostViewModel
    {
        public string LicenseType { get; set; }

        public string LicenseName { get; set; }

        public string LicenseKey { get; set; }
    }

    /// <summary>
    /// Response of GET. Fields that do not apply to the license type are left null.
    /// </summary>
    public class LicenseViewModel
    {
        public string LicenseType { get; set; }

        public string LicenseName { get; set; }

        public string LicenseKey { get; set; }

        public DateTime? FreeUpgradeExpirationDate { get; set; }

        public int? Quantity { get; set; }

        public string LicenseKeyHash { get; set; }
    }
}
