/*
 * Encrypts and decrypts XElements with AES, using one key and IV held for the whole process.
 * SetKey and SetIv must both be called first; otherwise each method throws
 * InvalidOperationException. Encryption saves the element through a CryptoStream into a memory
 * buffer. Decryption writes the ciphertext through a decrypting CryptoStream into a buffer and
 * then parses that buffer as XML. AppSettingsXmlRepository uses both methods for its element
 * files.
 */
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared;

internal static class XmlAesCrypto
{
    /// <summary>
    /// Each is held as a delegate, and the last Set call wins. Each method reads both into locals
    /// once before using them.
    /// </summary>
    private static Func<byte[]>? _getKey;
    private static Func<byte[]>? _getIv;

    internal static void SetKey(byte[] key)
    {
        _getKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    public static byte[] EncryptXml(XElement element)
    {
        byte[] result;

        var gk = _getKey;
        var gi = _getIv;
        if (gk == null || gi == null)
            throw new InvalidOperationException("Encryption key and encryption initialization vector must be configured before encrypting an element.");

        using (var myAes = Aes.Create())
            using (var encryptor = myAes.CreateEncryptor(gk(), gi()))
                using (var ms = new MemoryStream())
                    using (var cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    element.Save(cryptoStream);
                    // FlushFinalBlock writes the last padded block. Without it, the copied bytes
                    // would be missing the end of the ciphertext.
                    cryptoStream.FlushFinalBlock();
                    ms.Position = 0;

                    result = ms.ToArray();
                }

        return result;
    }

    public static XElement DecryptXml(byte[] data)
    {
        XElement result = default!;

        var gk = _getKey;
        var gi = _getIv;
        if (gk == null || gi == null)
            throw new InvalidOperationException("Encryption key and encryption initialization vector must be configured before decrypting data.");

        using (var myAes = Aes.Create())
            using (var decryptor = myAes.CreateDecryptor(gk(), gi()))
                using (var ms = new MemoryStream())
                    using (var cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                    {
                        // A wrong key or damaged data usually fails the padding check at
                        // FlushFinalBlock or the XML parse below, and that exception reaches the
                        // caller.
                        cryptoStream.Write(data);
                        cryptoStream.FlushFinalBlock();
                        ms.Position = 0;

                        result = XElement.Load(ms);
                    }

        return result;
    }
}
