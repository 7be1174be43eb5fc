/*
 * Builds a license stamp string from the earliest update time in the license collection's document
 * metadata, signed with HMAC-SHA256. The database is queried on the first call to GetStampAsync
 * only; the result, null included, is kept in instance fields and returned from then on. The stamp
 * is the Base64 of the date's day-number bytes, a dot, and the Base64 of their signature.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Client;
using Oblatix.ManicTime.Shared.DocumentDb;

internal class DocumentVersionStamp
{
    private readonly DocumentDatabase _licenseDatabase;
    /// <summary>
    /// Cached stamp; it stays null when no usable update time was found.
    /// </summary>
    private string _licenseMetadataVersion;
    /// <summary>
    /// Set after the first query so later calls skip the database, even when the cached stamp is
    /// null.
    /// </summary>
    private bool _isLicenseMetadataVersionSet;
    private string _licenseMetadataHashKey;

    public DocumentVersionStamp(DocumentDatabase licenseDatabase)
    {
        _licenseDatabase = licenseDatabase;

        SetLicenseMetadataHashKey();
    }

    private void SetLicenseMetadataHashKey()
    {
        _licenseMetadataHashKey = "YOUR_METADATA_HASH_KEY";
    }

    public async Task<string> GetStampAsync()
    {
        var metadata = _isLicenseMetadataVersionSet ? null : await _licenseDatabase.GetMetadataAsync(LicenseDatabase.LicenseCollectionName, DocumentQuery.All, CancellationToken.None).ToArrayAsync().ConfigureAwait(false);
        if (metadata != null)
        {
            var min = metadata.MinBy(a => a.UpdatedUtcTime);
            var date = min?.UpdatedUtcTime != null ? DateOnly.FromDateTime((DateTime)min.UpdatedUtcTime) : (DateOnly?)null;
            if (date.HasValue)
            {
                // DayNumber is an int, so this gives 4 bytes in machine byte order; Base64 of 4
                // bytes is 8 characters ending in "==".
                byte[] bytes = BitConverter.GetBytes(date.Value.DayNumber);
                _licenseMetadataVersion = GetMetadataVersion(bytes);
            }
            else
            {
                // An empty collection or a missing time leaves no stamp, and that null is still
                // cached.
                _licenseMetadataVersion = null;
            }
            _isLicenseMetadataVersionSet = true;
        }

        return _licenseMetadataVersion;
    }

    private string GetMetadataVersion(byte[] bytes)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_licenseMetadataHashKey));
        var signatureBytes = hmac.ComputeHash(bytes);

        // For example, 8 characters, a dot, then 44 characters for the 32-byte SHA-256 signature.
        return $"{Convert.ToBase64String(bytes)}.{Convert.ToBase64String(signatureBytes)}";
    }
}
