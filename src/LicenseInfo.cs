/// <summary>
/// Pairs a license key with its data; Default uses an empty key.
/// </summary>
internal record LicenseInfo(LicenseKey Key, LicenseData Value)
{
    public static readonly LicenseInfo Default =
        new LicenseInfo(LicenseKey.Empty, new LicenseData(false, null, StateMixer.ywt(6), null));
}
