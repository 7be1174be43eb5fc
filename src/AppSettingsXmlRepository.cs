/*
 * Keeps data-protection XML elements as AES-encrypted files, one per element, in the
 * Authentication/xelements folder under the app data directory. StoreElement checks the friendly
 * name, creates the folder when needed and writes the bytes from XmlAesCrypto.EncryptXml.
 * GetAllElements decrypts every top-level .xml file and skips any that fail. Both depend on
 * XmlAesCrypto having its key and IV set first.
 */
using System.IO;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.Authentication.ManicTime;

internal class AppSettingsXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _appSettings;
    private readonly ILogger _logger;

    public AppSettingsXmlRepository(IGlobalAppSettingsSnapshot appSettings, ILoggerFactory loggerFactory)
    {
        _appSettings = appSettings;
        // Log entries are written under the ManicTimeAuthenticationModule category, not under this
        // class.
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    private DirectoryInfo GetElementsDirInfo()
    {
        var result = new DirectoryInfo(
            Path.Combine(_appSettings.DataDir(), "Authentication", "xelements"));

        return result;
    }

    /// <summary>
    /// Returns the decrypted element, or null on any exception, including an unset key. The file is
    /// then deleted, so later reads no longer see it.
    /// </summary>
    private XElement? GetElementFromFile(string filePath)
    {
        XElement? result;

        try
        {
            var encryptedData = File.ReadAllBytes(filePath);

            result = XmlAesCrypto.DecryptXml(encryptedData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not read element from file '{FilePath}'.", filePath);
            result = default;

            // delete broken or wrong files
            File.Delete(filePath);
        }

        return result;
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var elementsDir = GetElementsDirInfo();
        if (!elementsDir.Exists)
            return [];

        // Files that could not be read come back as null and are dropped, so the result can hold
        // fewer elements than there are files.
        var result = elementsDir
            .EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
            .Select(a => GetElementFromFile(a.FullName)).Where(a => a != null).Cast<XElement>().ToArray();

        return result;
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null)
            throw new ArgumentNullException(nameof(element));

        // Rejects a name that is null, empty, has a character below 0x20 or has one of < > : " / \
        // | ? *. For example, "key:1" throws.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(IsValidFileNameChar))
            throw new InvalidOperationException($"The friendlyName '{friendlyName}' is not a valid filename.");

        var elementsDir = GetElementsDirInfo();
        var filePath = Path.Combine(elementsDir.FullName, $"{friendlyName}.xml");

        static bool IsValidFileNameChar(char c)
        {
            return c > 0x1F && c != '<' && c != '>' && c != ':'
                   && c != '"' && c != '/' && c != '\\' && c != '|'
                   && c != '?' && c != '*';
        }

        if (!elementsDir.Exists)
            elementsDir.Create();

        _logger.LogInformation("Storing key '{FriendlyName}' in '{FilePath}'.", friendlyName, filePath);
        // A file with the same friendly name is overwritten.
        File.WriteAllBytes(filePath, XmlAesCrypto.EncryptXml(element));
    }
}
