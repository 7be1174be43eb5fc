using System.ComponentModel;

// Stand-in for the hidden half of the licensing library's LicenseFileManager, which is not in this
// source and cannot be had. Without its parameters no key can be verified or made: validation
// refuses every key and key making throws.
internal partial class LicenseFileManager
{
    protected virtual LicenseInfo2 ValidateLicense(string licenseKey, LicenseUsageMode usageMode, bool designTime, ref string result)
    {
        return null;
    }

    protected virtual LicenseInfo2 ValidateLicense(string licenseKey, LicenseContext context, Type type)
    {
        return null;
    }

    protected static byte[] DeriveKey(string password, int length)
    {
        throw new NotSupportedException("The key derivation parameters are hidden.");
    }

    protected virtual string EncodeLicenseKey(ScheduledBackupSettings settings, byte[] key, byte[] data, int serialNumber)
    {
        throw new NotSupportedException("License keys are not made here.");
    }
}
