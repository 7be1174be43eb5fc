namespace Oblatix.ManicTime.Shared.Client;

/// <summary>
/// The collection of the document database that holds the license documents.
/// </summary>
public static class LicenseDatabase
{
    public const string LicenseCollectionName = "license";
}
