using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;

// Stand-in for the licensing library's hidden crypto helpers, which are not in this source and
// cannot be had. The file and RSA helpers do their plain work; what depends on the hidden
// parameters (product codes, key encodings) refuses.
internal static class CryptoHelper
{
    public static bool SuppressExceptions => true;

    public static RSACryptoServiceProvider xam() => new();

    public static void xaf(RSACryptoServiceProvider rsa, XmlReader reader, string elementName)
    {
        rsa.FromXmlString(reader.ReadOuterXml());
    }

    public static byte[] xac(XmlReader reader, string elementName)
    {
        return Convert.FromBase64String(reader.ReadElementContentAsString());
    }

    public static void xae(RSACryptoServiceProvider rsa, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        writer.WriteStartElement(elementName);
        writer.WriteRaw(rsa.ToXmlString(includePrivateParameters));
        writer.WriteEndElement();
    }

    public static byte[] RsaEncrypt(RSACryptoServiceProvider rsa, byte[] data) => rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA1);

    public static int GetBufferSize(int length) => length;

    public static void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static string GetLocalPath(LicenseContext context, Type? type) => Path.Combine(AppContext.BaseDirectory, "Licenses");

    public static string? GetSavedLicenseKey(Assembly assembly, Type type) => null;

    public static void ReportError(string title, string message)
    {
        Console.Error.WriteLine(title + ": " + message);
    }

    public static string Encode(byte[] data, BackupFrequency encoding) => throw new NotSupportedException("The license key encoding is hidden.");

    public static byte[] Decode(string text, BackupFrequency encoding) => throw new NotSupportedException("The license key encoding is hidden.");

    public static string ComputeProductCode(string licenseName) => throw new NotSupportedException("The product code parameters are hidden.");
}
