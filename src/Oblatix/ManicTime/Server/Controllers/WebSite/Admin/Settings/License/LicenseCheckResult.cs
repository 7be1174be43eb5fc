/*
 * Describes the outcome of a license check for the admin settings API. On failure it carries an
 * error code string; on success it carries a null error, the free-upgrade expiration date and the
 * seat count. Shared static instances cover the fixed outcomes.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseCheckResult
    {
        /// <summary>
        /// Returned to callers without the EditSettings permission. All three values are null.
        /// </summary>
        public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
        public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
        public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
        public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);

        public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }

        public string ErrorMessage { get; }

        public DateTime? FreeUpgradeExpirationDate { get; }

        public int? Quantity { get; }
    }
}
