/*
 * Checks a license key when it is signed, then stores it twice: through the deployment settings
 * writer and in the licensing entry of the global client settings. The global write opens a scoped
 * updater, replaces only the Global section, and commits before the updater is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;

/// <summary>
/// Checks a license key and stores it in the licensing part of the global client settings.
/// </summary>
internal class LicenseSyncService
{
    private readonly GlobalAppSettings globalAppSettings;
    private readonly ILicenseStatusProvider licenseStatusProvider;

    public LicenseSyncService(
        GlobalAppSettings globalAppSettings,
        ILicenseStatusProvider licenseStatusProvider)
    {
        this.globalAppSettings = globalAppSettings;
        this.licenseStatusProvider = licenseStatusProvider;
    }

    /// <summary>
    /// Validates a signed license key and writes the key into the global layer.
    /// </summary>
    public async Task SetLicenseAsync(LicenseKey request, CancellationToken cancellationToken = default)
    {
        // Only signed keys are checked with the status provider; other formats are stored without
        // any check.
        if (request.Format == LicenseKeyFormat.Signed)
        {
            LicenseData? license = licenseStatusProvider.GetLicenseStatus(request.Payload, request.Signature);
            if (license == null)
            {
                // A null license status rejects the key before either store is written.
                throw new InvalidOperationException("");
            }
        }

        var dto = new ClientSettingsLicensingDto { License = request.ToKeyString() };
        DeploymentSettingsWriter.WriteLicensing(dto);

        using var globalUpdater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var current = globalUpdater.GetClientSettings();
        // The with expression copies the current settings and replaces only Global, so other
        // sections keep their values.
        globalUpdater.SetClientSettings(current with
        {
            Global = new DynamicSettings(current.Global).Update(nameof(GlobalClientSettings.Licensing), dto).Serialize()
        });
        // The commit has to run inside the using scope, before the updater is disposed when the
        // method exits.
        await globalUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
