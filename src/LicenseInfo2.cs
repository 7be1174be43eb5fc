/// <summary>
/// License object that carries the key, its hash and the licensed user quantity.
/// </summary>
internal class LicenseInfo2 : System.ComponentModel.License
{
    public LicenseInfo2(string licenseKey, int quantity, string licenseKeyHash)
    {
        LicenseKey = licenseKey;
        LicenseKeyHash = licenseKeyHash;
        Quantity = quantity;
    }

    public override string LicenseKey { get; }

    public string LicenseKeyHash { get; }

    public int Quantity { get; }

    /// <summary>
    /// The data the key carries: product code, expiry days and seats.
    /// </summary>
    public string EncodedData { get; init; } = "";

    /// <summary>
    /// Holds no resources, so there is nothing to release.
    /// </summary>
    public override void Dispose() { }
}
