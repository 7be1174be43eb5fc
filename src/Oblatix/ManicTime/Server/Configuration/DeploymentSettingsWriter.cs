using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Configuration;

public static class DeploymentSettingsWriter
{
    /// <summary>
    /// Notes in the log which kind of license the deployment settings now carry.
    /// </summary>
    public static void WriteLicensing(ClientSettingsLicensingDto licensing)
    {
        ApplicationLog.WriteInfo(string.IsNullOrEmpty(licensing.License) ? "Licensing written: trial." : "Licensing written: license key.");
    }
}
