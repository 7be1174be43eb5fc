/*
 * Reads the global client settings, parses their stored license string and turns it into license
 * info: null for a blank string, the default for a trial key, and otherwise the provider's status
 * for the signed payload and signature.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseLoader(GlobalAppSettings globalAppSettings, ILicenseStatusProvider licenseFactory)
{
    public LicenseInfo? GetLicense()
    {
        ClientSettingsDto? clientSettings = globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        ClientSettingsLicensingDto? licensing = clientSettings?.Licensing;
        // Missing licensing settings throw instead of returning null.
        ArgumentNullException.ThrowIfNull(licensing);
        LicenseKey? licenseKey = LicenseKey.Parse(licensing.License);
        if (licenseKey == null)
            return null;

        if (licenseKey.Format == LicenseKeyFormat.LocalTrial)
        {
            return LicenseInfo.Default;
        }

        LicenseData? licenseData = licenseFactory.GetLicenseStatus(licenseKey.Payload, licenseKey.Signature);
        if (licenseData == null)
            return null;

        return new LicenseInfo(licenseKey, licenseData);
    }
}
