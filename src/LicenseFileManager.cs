/*
 * Creates, validates, stores and deletes license keys as a provider for the component-model
 * licensing framework. Key text is kept as the first line of a file under the storage directory of
 * the current license context. The file is named either from a type's full name or by a
 * caller-given file name. Load methods resolve a key through ValidateLicense and write it to disk
 * only when a license comes back. Static state is shared by every instance: the settings in
 * currentLicenseData, which ActivateLicense and ReloadLicense replace from XML before resolving,
 * and the DES key and IV used for key strings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

internal partial class LicenseFileManager : LicenseProvider
{
	private readonly ILogger logger;

	private const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

	/// <summary>
	/// Must hold a usable DES key before EncryptBytesToString, DecryptStringToBytes or
	/// ComputeLicenseChecksums runs, since the DES Key setter rejects null.
	/// </summary>
	private static byte[] desKey;

	private static byte[] desIv;

	/// <summary>
	/// Process-wide settings; LogLicenseError reads its Label for error titles.
	/// </summary>
	private static ScheduledBackupSettings currentLicenseData;

	public LicenseFileManager(ILoggerFactory a)
	{
		this.logger = a.CreateLogger(StringTable.GetString(29699));
	}

	/// <summary>
	/// Parses into a fresh object and assigns it only afterwards, so a LoadFromXml failure leaves
	/// the previous settings in place.
	/// </summary>
	public static void InitializeLicenseData(string a)
	{
		ScheduledBackupSettings settings = new ScheduledBackupSettings();
		settings.LoadFromXml(a);
		currentLicenseData = settings;
	}

	public static ScheduledBackupSettings CurrentLicenseData
	{
		get
		{
			return currentLicenseData;
		}
		set
		{
			currentLicenseData = value;
		}
	}

	/// <summary>
	/// A null payload is encoded as empty text; the key comes from the settings' EncryptedPassword
	/// and RetentionDays, and d is passed through to EncodeLicenseKey unchanged.
	/// </summary>
	public virtual string CreateLicenseKey(ScheduledBackupSettings a, string c, int d)
	{
		if (a == null)
		{
			throw new ArgumentNullException(StringTable.GetString(29842));
		}
		if (a.EncryptedPassword == null)
		{
			throw new InvalidOperationException(StringTable.GetString(29833));
		}
		if (c == null)
		{
			c = string.Empty;
		}
		byte[] key = DeriveKey(a.EncryptedPassword, a.RetentionDays);
		byte[] data = Encoding.UTF8.GetBytes(c);
		return EncodeLicenseKey(a, key, data, d);
	}

	/// <summary>
	/// Validates in design-time mode with the flag set and returns whatever ValidateLicense writes
	/// to the ref string, or null if it writes nothing.
	/// </summary>
	public virtual string ReadLicenseKey(string a)
	{
		string result = null;
		ValidateLicense(a, LicenseUsageMode.Designtime, true, ref result);
		return result;
	}

	public virtual void SaveLicense(Type a, LicenseInfo2 c)
	{
		if (c == null)
		{
			throw new ArgumentNullException(StringTable.GetString(29912));
		}
		string text = GetLicenseFilePath(LicenseManager.CurrentContext, a);
		WriteLicenseContents(text, c.LicenseKey);
	}

	/// <summary>
	/// Resolves first and saves under the type-based file only on success, so an invalid key never
	/// overwrites a stored one.
	/// </summary>
	public virtual LicenseInfo2 LoadLicense(Type a, string c)
	{
		LicenseInfo2 lic = ResolveLicense(c);
		if (lic != null)
		{
			SaveLicense(a, lic);
		}
		return lic;
	}

	public virtual void SaveLicenseFile(string a, LicenseInfo2 c)
	{
		if (c == null)
		{
			throw new ArgumentNullException(StringTable.GetString(29904));
		}
		// A null type asks for the bare storage directory, to which the caller's file name is
		// appended.
		string directory = GetLicenseStoragePath(LicenseManager.CurrentContext, null);
		string savedLicenseKey = Path.Combine(directory, a);
		WriteLicenseContents(savedLicenseKey, c.LicenseKey);
	}

	public virtual LicenseInfo2 LoadLicenseFile(string a, string c)
	{
		LicenseInfo2 lic = ResolveLicense(c);
		if (lic != null)
		{
			SaveLicenseFile(a, lic);
		}
		return lic;
	}

	public virtual void DeleteLicense(Type a)
	{
		string savedLicenseKey = GetLicenseFilePath(LicenseManager.CurrentContext, a);
		CryptoHelper.DeleteFile(savedLicenseKey);
	}

	public virtual void DeleteLicenseFile(string a)
	{
		string directory = GetLicenseStoragePath(LicenseManager.CurrentContext, null);
		string savedLicenseKey = Path.Combine(directory, a);
		CryptoHelper.DeleteFile(savedLicenseKey);
	}

	/// <summary>
	/// Uses the usage mode of the current license context and discards the string output of
	/// ValidateLicense.
	/// </summary>
	public LicenseInfo2 ResolveLicense(string a)
	{
		string result = null;
		return ValidateLicense(a, LicenseManager.CurrentContext.UsageMode, false, ref result);
	}

	/// <summary>
	/// Settings are loaded before resolving, so malformed XML throws before any key is examined.
	/// </summary>
	public LicenseInfo2 ActivateLicense(string a, string c)
	{
		InitializeLicenseData(a);
		return ResolveLicense(c);
	}

	/// <summary>
	/// A missing file makes ReadLicenseFile return null, and that null is passed on to
	/// ResolveLicense.
	/// </summary>
	public virtual LicenseInfo2 GetLicense(string a)
	{
		string directory = GetLicenseStoragePath(LicenseManager.CurrentContext, null);
		string path = Path.Combine(directory, a);
		string content = ReadLicenseFile(path);
		return ResolveLicense(content);
	}

	public LicenseInfo2 ReloadLicense(string a, string c)
	{
		InitializeLicenseData(a);
		return GetLicense(c);
	}

	public override License GetLicense(LicenseContext a, Type c, object d, bool e)
	{
		LicenseInfo2 licenseInfo = null;
		// At runtime the key saved in the context is tried first; any exception there is swallowed
		// so the file lookup below still runs.
		if (a.UsageMode == LicenseUsageMode.Runtime)
		{
			try
			{
				string key = a.GetSavedLicenseKey(c, null);
				licenseInfo = ValidateLicense(key, a, c);
			}
			catch
			{
			}
		}
		if (licenseInfo == null)
		{
			string text = GetLicenseFilePath(a, c);
			string content = ReadLicenseFile(text);
			licenseInfo = ValidateLicense(content, a, c);
		}
		// A missing license throws only when the caller asked for exceptions; otherwise null is
		// returned.
		if (licenseInfo == null && e)
		{
			throw new LicenseException(c, d, StringTable.GetString(29896));
		}
		return licenseInfo;
	}

	[Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
	public virtual LicenseInfo2 GetLicense(LicenseContext a, Assembly c, Type d)
	{
		// A null assembly yields null without any lookup.
		if (c == null)
		{
			return null;
		}
		string contents = CryptoHelper.GetSavedLicenseKey(c, d);
		return ValidateLicense(contents, a, d);
	}

	/// <summary>
	/// DES-encrypts with the shared key and IV, then turns the cipher bytes into text with
	/// CryptoHelper.Encode; DecryptStringToBytes reverses both steps and must be given the same c.
	/// </summary>
	protected internal virtual string EncryptBytesToString(byte[] a, BackupFrequency c)
	{
		DES dES = DES.Create();
		dES.Key = desKey;
		dES.IV = desIv;
		byte[] inputBuffer = dES.CreateEncryptor().TransformFinalBlock(a, 0, a.Length);
		return CryptoHelper.Encode(inputBuffer, c);
	}

	protected internal virtual byte[] DecryptStringToBytes(string a, BackupFrequency c)
	{
		byte[] array = CryptoHelper.Decode(a, c);
		DES dES = DES.Create();
		dES.Key = desKey;
		dES.IV = desIv;
		return dES.CreateDecryptor().TransformFinalBlock(array, 0, array.Length);
	}

	/// <summary>
	/// An array of one particular length is copied into a new, longer, zero-filled buffer; an array
	/// of any other length is returned as the same instance.
	/// </summary>
	private static byte[] PadKey(byte[] a)
	{
		if (a.Length == StateMixer.GetValue(7))
		{
			byte[] array = new byte[CryptoHelper.GetBufferSize(StateMixer.GetValue(16))];
			Array.Copy(a, 0, array, 0, a.Length);
			return array;
		}
		return a;
	}

	/// <summary>
	/// Overwrites EncryptionKey and EncryptionIv on the given settings with RSA-encrypted values
	/// derived from its password and RetentionDays.
	/// </summary>
	internal static void ComputeLicenseChecksums(ScheduledBackupSettings a)
	{
		byte[] buffer = PadKey(DeriveKey(a.EncryptedPassword, a.RetentionDays));
		DES dES = DES.Create();
		dES.Key = desKey;
		byte[] bytes = new byte[CryptoHelper.GetBufferSize(StateMixer.GetValue(16))];
		// The IV is the leading bytes of the padded key, with the rest left zero.
		Array.Copy(buffer, 0, bytes, 0, StateMixer.GetValue(7));
		dES.IV = bytes;
		byte[] array = dES.CreateEncryptor().TransformFinalBlock(buffer, 0, buffer.Length);
		byte[] buffer2 = new byte[CryptoHelper.GetBufferSize(a.RetentionDays)];
		// Keeps only the first RetentionDays bytes of the cipher text; Array.Copy throws if that
		// count exceeds either buffer.
		Array.Copy(array, 0, buffer2, 0, a.RetentionDays);
		buffer2 = PadKey(buffer2);
		a.EncryptionKey = CryptoHelper.RsaEncrypt(a.RsaProvider, buffer);
		a.EncryptionIv = CryptoHelper.RsaEncrypt(a.RsaProvider, buffer2);
	}

	/// <summary>
	/// Returns only the first line, or null when the file does not exist; on an error it rethrows
	/// unless SuppressExceptions is set, in which case it logs and returns null.
	/// </summary>
	protected virtual string ReadLicenseFile(string a)
	{
		string result = null;
		try
		{
			if (File.Exists(a))
			{
				Stream stream = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.Read);
				StreamReader streamReader = new StreamReader(stream);
				result = streamReader.ReadLine();
				streamReader.Close();
			}
		}
		catch (Exception ex)
		{
			if (!CryptoHelper.SuppressExceptions)
			{
				throw;
			}
			string text = string.Format(LicenseMessages.ReadErrorFormat, ex.Message, a);
			LogLicenseError(LicenseMessages.ReadErrorTitle, text);
		}
		return result;
	}

	/// <summary>
	/// FileMode.Create truncates any existing file; the trailing newline is dropped again by
	/// ReadLine when the file is read.
	/// </summary>
	protected virtual void WriteLicenseContents(string a, string c)
	{
		try
		{
			string directoryName = Path.GetDirectoryName(a);
			if (!Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			Stream stream = new FileStream(a, FileMode.Create, FileAccess.Write, FileShare.None);
			StreamWriter streamWriter = new StreamWriter(stream);
			streamWriter.WriteLine(c);
			streamWriter.Close();
		}
		catch (Exception ex)
		{
			if (!CryptoHelper.SuppressExceptions)
			{
				throw;
			}
			string text = string.Format(LicenseMessages.WriteErrorFormat, ex.Message, a);
			LogLicenseError(LicenseMessages.WriteErrorTitle, text);
		}
	}

	protected virtual string GetLicenseStoragePath(LicenseContext a, Type c)
	{
		return CryptoHelper.GetLocalPath(a, c);
	}

	/// <summary>
	/// The type must not be null, since its FullName is part of the file name.
	/// </summary>
	protected virtual string GetLicenseFilePath(LicenseContext a, Type c)
	{
		string text = GetLicenseStoragePath(a, c);
		return string.Format(StringTable.GetString(30195), text, c.FullName);
	}

	protected virtual void LogLicenseError(string a, string c)
	{
		// The title is itself a format pattern that receives the settings label, or the default
		// name when no settings are loaded.
		string arg = ((currentLicenseData != null) ? currentLicenseData.Label : LicenseMessages.DefaultAppName);
		CryptoHelper.ReportError(string.Format(a, arg), c);
	}
}
