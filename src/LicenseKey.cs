/*
 * Holds a license key's format with its trimmed payload and signature; ToKeyString joins a signed
 * key's parts into one string, and Parse splits text back into a key.
 */
using System;

internal record LicenseKey(LicenseKeyFormat Format, string Payload, string Signature)
{
    /// <summary>
    /// A null part stays null instead of throwing.
    /// </summary>
    public string Payload { get; } = Payload?.Trim();

    public string Signature { get; } = Signature?.Trim();

    public static readonly LicenseKey Empty = new LicenseKey(LicenseKeyFormat.LocalTrial, null, null);

    public static LicenseKey Create(string payload, string signature)
    {
        return new LicenseKey(LicenseKeyFormat.Signed, payload, signature);
    }

    public string ToKeyString()
    {
        if (Format == LicenseKeyFormat.LocalTrial)
            return "";

        // Returns text only when both trimmed parts are non-empty.
        if (Format == LicenseKeyFormat.Signed && !string.IsNullOrEmpty(Payload) && !string.IsNullOrEmpty(Signature))
            return Payload + "" + Signature;

        return string.Empty;
    }

    public static LicenseKey Parse(string value)
    {
        // Blank or whitespace-only input yields null, which the loader reads as no license.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (value == "")
            return new LicenseKey(LicenseKeyFormat.LocalTrial, null, null);

        string[] parts = value.Split("", StringSplitOptions.None);
        return new LicenseKey(LicenseKeyFormat.Signed, parts[0], parts[1]);
    }
}
