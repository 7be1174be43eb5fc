using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public static class DeploymentSettingsWriter
{
    /// <summary>
    /// Keeps the stored password of the deployment's user encrypted, or decrypts it where it is to
    /// be used to sign in.
    /// </summary>
    public static void PrepareServerPassword(DeploymentFileDto? content, bool keepPasswordEncrypted)
    {
        if (!keepPasswordEncrypted && content?.Server?.Password is { } password)
        {
            content.Server.Password = TripleDesCipher.Decrypt(password);
        }
    }

    /// <summary>
    /// Notes in the log which kind of license the deployment settings now carry.
    /// </summary>
    public static void WriteLicensing(ClientSettingsLicensingDto licensing)
    {
        ApplicationLog.WriteInfo(string.IsNullOrEmpty(licensing.License) ? "Licensing written: trial." : "Licensing written: license key.");
    }
}
