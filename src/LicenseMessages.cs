/// <summary>
/// Holds seven mutable static message strings, including the formats and titles for license read
/// and write error reports; the static constructor sets every one to empty text.
/// </summary>
internal static class LicenseMessages
{
	public static string ReadErrorFormat;

	public static string ReadErrorTitle;

	public static string InvalidKeyMessage;

	public static string StatusMessage;

	public static string DefaultAppName;

	public static string WriteErrorFormat;

	public static string WriteErrorTitle;

	static LicenseMessages()
	{
		ReadErrorFormat = string.Empty;
		DefaultAppName = string.Empty;
		ReadErrorTitle = string.Empty;
		WriteErrorTitle = string.Empty;
		StatusMessage = string.Empty;
		WriteErrorFormat = string.Empty;
		InvalidKeyMessage = string.Empty;
	}
}
