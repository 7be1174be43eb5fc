using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Users;

namespace Server.Tests;

public class AdminSettingsTests : IDisposable
{
    private readonly TestServer _server = new(("administrator:username", "admin@example.com"), ("administrator:password", "Secret-1"),
        ("deploymentContent:server:password", "secret"));
    private readonly HttpClient _client = new();
    private string _url = "";
    private string? _token;

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
    }

    private async Task StartAsync(TestServer server, string username, string password)
    {
        _url = server.StartWebHost();
        _token = await SignInTests.SignInAsync(_client, _url, username, password);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? json = null)
    {
        using var request = new HttpRequestMessage(method, _url + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        request.Content = json == null ? null : new StringContent(json, null, "application/json");
        return await _client.SendAsync(request);
    }

    private async Task<JToken> GetJsonAsync(string path)
    {
        var response = await SendAsync(HttpMethod.Get, path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    private string? StoredLicense() => _server.AppSettings.GetSnapshot().GetClientSettings().DeserializeGlobal()?.Licensing?.License;

    [Fact]
    public async Task LicenseStoresOnlyTheTrialAndRefusesKeys()
    {
        await StartAsync(_server, "admin@example.com", "Secret-1");
        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(HttpMethod.Get, "/ui-api/license")).StatusCode);
        Assert.False((await SendAsync(HttpMethod.Get, "/ui-api/license/check?licenseName=Acme&licenseKey=ABCD")).IsSuccessStatusCode);

        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "/ui-api/license", "{\"licenseType\":\"other\"}")).StatusCode);
        Assert.Null(StoredLicense());
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "/ui-api/license", "{\"licenseType\":\"trial\"}")).StatusCode);
        Assert.Equal("", StoredLicense());
        Assert.False((await SendAsync(HttpMethod.Post, "/ui-api/license", "{\"licenseType\":\"license\",\"licenseName\":\"Acme\",\"licenseKey\":\"ABCD\"}")).IsSuccessStatusCode);
        Assert.Equal("", StoredLicense());
    }

    [Fact]
    public async Task ScreenshotsSettingsAreStoredAndSurviveARestart()
    {
        await StartAsync(_server, "admin@example.com", "Secret-1");
        Assert.False((bool)(await GetJsonAsync("/ui-api/screenshotsSettings"))["enabled"]!);

        await SendAsync(HttpMethod.Post, "/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=30");
        _server.StopWebHost();
        await StartAsync(_server, "admin@example.com", "Secret-1");
        Assert.Equal(JToken.Parse("{\"enabled\":true,\"dir\":\"/shots\",\"keepDays\":30}"), await GetJsonAsync("/ui-api/screenshotsSettings"), JToken.EqualityComparer);

        await SendAsync(HttpMethod.Post, "/ui-api/screenshotsSettings?screenshotsEnabled=false");
        Assert.Equal(JToken.Parse("{\"enabled\":false,\"dir\":\"/shots\",\"keepDays\":30}"), await GetJsonAsync("/ui-api/screenshotsSettings"), JToken.EqualityComparer);
    }

    [Fact]
    public async Task SetupGivesTheDeploymentFileAndChecksClientUsers()
    {
        var users = _server.Get<IUserService>();
        await users.CreateUserAsync(users.CreateUserSource("bob@example.com", lockSecret: "s"), CancellationToken.None);
        await StartAsync(_server, "admin@example.com", "Secret-1");

        Assert.Equal("secret", (string?)(await GetJsonAsync("/ui-api/setup"))["server"]!["password"]);
        foreach (var (username, status) in new[] { ("", 0), ("nobody@example.com", 0), ("Bob@example.com", 1), ("admin@example.com", 2) })
        {
            Assert.Equal(status, (int)await GetJsonAsync("/ui-api/setup/checkUser?clientUsername=" + username));
        }

        var response = await SendAsync(HttpMethod.Post, "/ui-api/setup");
        Assert.Equal("attachment", response.Content.Headers.ContentDisposition?.DispositionType);
        Assert.Equal(JToken.Parse($"{{\"server\":{{\"url\":\"{_url}\",\"password\":\"secret\"}},\"_override\":\"forbid\"}}"),
            JToken.Parse(await response.Content.ReadAsStringAsync()), JToken.EqualityComparer);
    }

    [Fact]
    public async Task UserWithoutRightsIsRefusedByEveryAction()
    {
        using var server = new TestServer();
        var users = server.Get<IUserService>();
        await users.CreateUserAsync(users.CreateUserSource("bob@example.com", lockSecret: "s"), CancellationToken.None);
        await users.UnlockUserAsync(users.CreateUserSource("bob@example.com", password: "Bob-pass", token: "t", cookieSecret: "c", lockSecret: "s"), CancellationToken.None);
        await StartAsync(server, "bob@example.com", "Bob-pass");

        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(HttpMethod.Get, "/ui-api/license")).StatusCode);
        Assert.Equal(JToken.Parse("{\"errorMessage\":null,\"freeUpgradeExpirationDate\":null,\"quantity\":null}"),
            await GetJsonAsync("/ui-api/license/check?licenseName=Acme&licenseKey=ABCD"), JToken.EqualityComparer);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, "/ui-api/license", "{\"licenseType\":\"trial\"}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Get, "/ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, "/ui-api/screenshotsSettings?screenshotsEnabled=true")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Get, "/ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Get, "/ui-api/setup/checkUser?clientUsername=bob@example.com")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, "/ui-api/setup")).StatusCode);
    }
}
