using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.Client;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Server.Tests;

public class LicenseTests : IDisposable
{
    private readonly TestServer _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void FreshServerHasNoLicense()
    {
        Assert.Null(_server.Get<LicenseLoader>().GetLicense());
    }

    [Fact]
    public async Task StoredTrialIsWrittenAndReadBackAsNoLicense()
    {
        await _server.Get<LicenseSyncService>().SetLicenseAsync(LicenseKey.Empty);

        var stored = TestServer.CreateSettings(_server.DataDir).GetSnapshotForGlobalScope().GetClientSettings();
        Assert.NotNull(stored.DeserializeGlobal()?.Licensing);
        Assert.Contains("licensing", _server.AppSettings.GetSnapshot().GetClientSettings().Global);
        Assert.Null(_server.Get<LicenseLoader>().GetLicense());
    }

    [Fact]
    public async Task CheckingAnyKeyIsRefusedAndASignedKeyIsNotStored()
    {
        var provider = _server.Get<ILicenseStatusProvider>();
        Assert.ThrowsAny<Exception>(() => provider.GetLicenseStatus("Some Company", "ABCD-EFGH-JKLM"));

        await _server.Get<LicenseSyncService>().SetLicenseAsync(LicenseKey.Empty);
        var before = _server.AppSettings.GetSnapshot().GetClientSettings();
        await Assert.ThrowsAnyAsync<Exception>(() => _server.Get<LicenseSyncService>().SetLicenseAsync(LicenseKey.Create("Some Company", "ABCD-EFGH-JKLM")));
        Assert.Equal(before, _server.AppSettings.GetSnapshot().GetClientSettings());
    }

    [Fact]
    public async Task CloudApiKeyComesFromSettingsAndFollowsACommit()
    {
        using var server = new TestServer(("multitenancy:enabled", "true"), ("automaticCategoryAssignment:apiKey", "first"));
        var provider = server.Get<IWebCatApiKeyProvider>();
        Assert.IsType<CloudWebCatApiKeyProvider>(provider);
        Assert.Equal("first", await provider.GetApiKeyAsync());

        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.Set("automaticCategoryAssignment.apiKey", "second");
            await updater.CommitAsync(CancellationToken.None);
        }
        Assert.Equal("second", await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task HashedApiKeyIsNullWithoutLicense()
    {
        var provider = _server.Get<IWebCatApiKeyProvider>();
        Assert.IsType<HashedWebCatApiKeyProvider>(provider);
        Assert.Null(await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task DocumentVersionStampSignsTheEarliestLicenseDocumentDay()
    {
        Assert.Null(await _server.Get<DocumentVersionStamp>().GetStampAsync());

        using var server = new TestServer();
        var database = server.Get<DocumentDatabase>();
        await database.SaveAsync(LicenseDatabase.LicenseCollectionName, "1", new { seats = 1 }, CancellationToken.None);
        await Task.Delay(20);
        await database.SaveAsync(LicenseDatabase.LicenseCollectionName, "2", new { seats = 2 }, CancellationToken.None);
        var earliest = (await database.GetMetadataAsync(LicenseDatabase.LicenseCollectionName, DocumentQuery.All, CancellationToken.None).ToArrayAsync()).Min(a => a.UpdatedUtcTime)!.Value;

        var stamp = await server.Get<DocumentVersionStamp>().GetStampAsync();
        var parts = stamp.Split('.');
        Assert.Equal(DateOnly.FromDateTime(earliest).DayNumber, BitConverter.ToInt32(Convert.FromBase64String(parts[0])));
        Assert.Equal(32, Convert.FromBase64String(parts[1]).Length);
    }

    [Fact]
    public void HexDecoderGivesEveryCharactersValue()
    {
        Assert.Equal([0, 1, 8, 31, 8], HexDecoder.DecodeHex("23aZa"));
        Assert.Throws<ArgumentException>(() => HexDecoder.DecodeHex("1"));
    }
}
