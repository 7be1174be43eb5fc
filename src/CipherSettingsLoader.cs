/*
 * Hands a fixed key and IV to TripleDesCipher and XmlAesCrypto. The text values become one byte
 * per char, and the AES values are decoded from Base64.
 */
using System;
using System.Linq;

internal static class CipherSettingsLoader
{
	internal static void ApplyKey()
	{
		var keyText = "REPLACE_WITH_24_CHAR_KEY";
		// The (byte)c cast keeps only the low 8 bits of each char.
		TripleDesCipher.SetKey(keyText.Select(c => (byte)c).ToArray());
		XmlAesCrypto.SetKey(Convert.FromBase64String("AesKeyPlaceholderAesKeyPlaceholderAesKeyPlA="));
	}

	internal static void ApplyIv()
	{
		var ivText = "IV_VALUE";
		TripleDesCipher.SetIv(ivText.Select(c => (byte)c).ToArray());
		XmlAesCrypto.SetIv(Convert.FromBase64String("AesIvPlaceholderAesIvA=="));
	}
}
