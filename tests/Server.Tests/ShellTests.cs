using System.Net;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Server.Shell;

namespace Server.Tests;

public class ShellTests
{
    [Fact]
    public async Task ServerStartsAnswersAndStops()
    {
        using var test = new TestServer();
        var controller = new WebHostController(test.AppSettings, ApplicationLog.Writer!, () => TimeSpan.Zero);

        var url = controller.Initialize<Startup>(new ServerStartupArguments([]), [], start: true);
        try
        {
            Assert.NotNull(url);
            Assert.DoesNotContain(":0", url);
            using var client = new HttpClient();
            var response = await client.GetAsync(url + "/no-such-page");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.True(File.Exists(Path.Combine(test.DataDir, "Server.db")));
        }
        finally
        {
            controller.Stop("test");
            controller.Shutdown();
        }
        using var stopped = new HttpClient();
        await Assert.ThrowsAsync<HttpRequestException>(() => stopped.GetAsync(url));
    }

    [Fact]
    public async Task CommittedSettingIsReadBackFromDiskAndSubscribersAreTold()
    {
        using var test = new TestServer();
        IGlobalAppSettingsSnapshot? notified = null;
        using var subscription = test.AppSettings.Subscribe(a => notified = a);

        using (var updater = await test.AppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.Set("automaticCategoryAssignment.apiKey", "key-1");
            await updater.CommitAsync(CancellationToken.None);
        }
        using (var updater = await test.AppSettings.GetUpdaterAsync([new SettingsScope("User", "7")]))
        {
            updater.Set("automaticCategoryAssignment.apiKey", "key-7");
            await updater.CommitAsync(CancellationToken.None);
        }

        var fresh = TestServer.CreateSettings(test.DataDir);
        Assert.Equal("key-1", fresh.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey"));
        Assert.Equal("key-7", fresh.GetSnapshot([new SettingsScope("User", "7")]).Get<string>("automaticCategoryAssignment.apiKey"));
        Assert.Equal("SQLite", fresh.GetSnapshot().Get<string>("storage.provider"));
        Assert.Equal("key-1", notified?.Get<string>("automaticCategoryAssignment.apiKey"));
    }
}
