/*
 * Checks a license key for a given product and tells whether it has expired. The key is activated
 * against fixed settings through LicenseFileManager, and the returned data is split into product
 * code, expiration date and an optional seat count. The product code must match one computed from
 * the caller's value. The expiration is compared with a date read from global app settings.
 */
using System;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusProvider : ILicenseStatusProvider
{
	/// <summary>
	/// Parses fixed positions: three characters of product code, three of day count, and a seat
	/// field present only when the text has one particular length.
	/// </summary>
	private class LicenseDetails
	{
		private readonly string productCode;

		private readonly DateOnly expirationDate;

		private readonly int? seatCount;

		public string ProductCode => productCode;

		public DateOnly ExpirationDate => expirationDate;

		public int? SeatCount => seatCount;

		public LicenseDetails(string a)
		{
			productCode = a.Substring(0, 3);
			// Counts days from January 1 of a base year, so a decoded 31 gives February 1 of that
			// year.
			expirationDate = new DateOnly(StateMixer.GetValue(22), 1, 1).AddDays(DecodeDays(a.Substring(3, 3)));
			int? num;
			if (a.Length != StateMixer.GetValue(23))
			{
				num = null;
			}
			else
			{
				num = new int?(DecodeSeats(a.Substring(StateMixer.GetValue(24), StateMixer.GetValue(19))));
			}
			seatCount = num;
		}

		/// <summary>
		/// Reads three decoded bytes as digits in a fixed base, most significant first: bytes 1, 2
		/// and 3 in base N give N*N + 2N + 3.
		/// </summary>
		private static int DecodeDays(string a)
		{
			byte[] array = HexDecoder.DecodeHex(a);
			return array[0] * StateMixer.GetValue(3) * StateMixer.GetValue(3) + array[1] * StateMixer.GetValue(3) + array[2];
		}

		/// <summary>
		/// Same scheme with four digits, the first weighted by the base cubed.
		/// </summary>
		private static int DecodeSeats(string a)
		{
			byte[] array = HexDecoder.DecodeHex(a);
			return array[0] * StateMixer.GetValue(3) * StateMixer.GetValue(3) * StateMixer.GetValue(3) + array[1] * StateMixer.GetValue(3) * StateMixer.GetValue(3) + array[2] * StateMixer.GetValue(3) + array[3];
		}
	}

	private readonly LicenseFileManager licenseFileManager;

	private readonly GlobalAppSettings globalAppSettings;

	private readonly string licenseSettings = StringTable.GetString(30183);

	public LicenseStatusProvider(LicenseFileManager a, GlobalAppSettings c)
	{
		licenseFileManager = a;
		globalAppSettings = c;
	}

	public LicenseData GetLicenseStatus(string a, string c)
	{
		// Reference date; a license expiring before it is reported as such in the result.
		DateOnly value = globalAppSettings.GetSnapshot().Get<DateOnly>(StringTable.GetString(31314));
		LicenseInfo2 licenseInfo = licenseFileManager.ActivateLicense(licenseSettings, c);
		if (licenseInfo == null)
		{
			return null;
		}
		LicenseDetails details = new LicenseDetails(licenseInfo.EncodedData);
		// The computed code is left-padded to three characters before comparing, and a mismatch
		// rejects the key.
		if (details.ProductCode != CryptoHelper.ComputeProductCode(a).PadLeft(3, (char)StateMixer.GetValue(21)))
		{
			return null;
		}
		return new LicenseData(details.ExpirationDate < value, details.ExpirationDate, details.SeatCount, LicenseKeyHashGenerator.GenerateHash(c));
	}
}
