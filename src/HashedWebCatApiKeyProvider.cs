/*
 * Supplies a WebCat API key derived from the loaded license. It returns null when there is no
 * license or when its IsActive flag is set. If the key format is the default value it returns
 * DocumentVersionStamp's stamp. Otherwise it returns the Base64 MD5 hash of the key's signature.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class HashedWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseLoader _licenseLoader;
    private readonly DocumentVersionStamp _documentVersionStamp;

    public HashedWebCatApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseLoader = serviceProvider.GetRequiredService<LicenseLoader>();
        _documentVersionStamp = serviceProvider.GetRequiredService<DocumentVersionStamp>();
    }

    public async Task<string> GetApiKeyAsync()
    {
        var license = _licenseLoader.GetLicense();
        if (license == null || license.Value.IsActive)
        {
            return null;
        }

        if (license.Key.Format == default)
        {
            return await _documentVersionStamp.GetStampAsync();
        }

        // MD5 gives 16 bytes, so the key is always 24 Base64 characters ending in "==".
        return Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(license.Key.Signature)));
    }
}
