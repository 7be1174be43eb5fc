/*
 * Encrypts strings to Base64 TripleDES ciphertext and decrypts them back, with UTF-8 text on both
 * sides. The key and IV are held in static delegates set by SetKey and SetIv. Both must be set
 * before Encrypt or Decrypt is called, or those methods throw InvalidOperationException.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
	private static Func<byte[]>? _cryptoKey;
	private static Func<byte[]?>? _initializationVector;

	internal static void SetKey(byte[] value)
	{
		// The lambda captures the array reference, so later changes to the caller's array also
		// change the key that is used.
		_cryptoKey = () => value;
	}

	internal static void SetIv(byte[] value)
	{
		_initializationVector = () => value;
	}

	internal static string Encrypt(string value)
	{
		AssureInited();
		using var provider = TripleDES.Create();
		string encryptedValue;
		// TripleDES.Create defaults to CBC with PKCS7 padding, so the output rounds up to 8-byte
		// blocks. For example, 5 UTF-8 bytes become 8 bytes, which is 12 Base64 characters.
		using (var encrypt = provider.CreateEncryptor(_cryptoKey!(), _initializationVector!()))
		{
			var bytIn = Encoding.UTF8.GetBytes(value);
			var bytOut = encrypt.TransformFinalBlock(bytIn, 0, bytIn.Length);
			encryptedValue = Convert.ToBase64String(bytOut);
		}

		return encryptedValue;
	}

	internal static string Decrypt(string encodedValue)
	{
		AssureInited();
		using var provider = TripleDES.Create();
		string decryptedValue;
		using (var decrypt = provider.CreateDecryptor(_cryptoKey!(), _initializationVector!()))
		{
			// Input that is not valid Base64 throws FormatException here. Bad padding after
			// decryption raises CryptographicException instead.
			var bytIn = Convert.FromBase64String(encodedValue);
			var bytOut = decrypt.TransformFinalBlock(bytIn, 0, bytIn.Length);
			decryptedValue = Encoding.UTF8.GetString(bytOut);
		}

		return decryptedValue;
	}

	private static void AssureInited()
	{
		if (_cryptoKey == null || _initializationVector == null)
		{
			throw new InvalidOperationException("Init and InitIV needs to be called before Decrypt and Encrypt.");
		}
	}
}
