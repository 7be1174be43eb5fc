/// <summary>
/// Checks a license name and key; null when the key is not valid for the name.
/// </summary>
internal interface ILicenseStatusProvider
{
    LicenseData GetLicenseStatus(string a, string c);
}

internal enum LicenseKeyFormat
{
    LocalTrial,
    Signed,
}
