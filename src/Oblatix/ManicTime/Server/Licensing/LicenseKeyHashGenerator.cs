/*
 * Hashes a license key's UTF-8 bytes with MD5 and returns the digest as Base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    public static string GenerateHash(string licenseKey)
    {
        return Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(licenseKey)));
    }
}
