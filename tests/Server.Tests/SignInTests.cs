using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Users;

namespace Server.Tests;

public class SignInTests : IDisposable
{
    private readonly TestServer _server = new(("administrator:username", "admin@example.com"), ("administrator:password", "Secret-1"));
    private readonly HttpClient _client = new();

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
    }

    private async Task<HttpResponseMessage> RequestTokenAsync(string url, string username, string password)
    {
        return await _client.PostAsync(url + "/api/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = username, ["password"] = password,
        }));
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, string? token, string? json = null)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (json != null)
        {
            request.Content = new StringContent(json, null, "application/json");
        }
        return await _client.SendAsync(request);
    }

    public static async Task<string> SignInAsync(HttpClient client, string url, string username, string password)
    {
        var response = await client.PostAsync(url + "/api/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = username, ["password"] = password,
        }));
        response.EnsureSuccessStatusCode();
        return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["accessToken"]!;
    }

    [Fact]
    public async Task AdministratorFromSettingsSignsInAndTheTokenOutlivesARestart()
    {
        var url = _server.StartWebHost();
        Assert.Equal(HttpStatusCode.BadRequest, (await RequestTokenAsync(url, "admin@example.com", "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await RequestTokenAsync(url, "nobody@example.com", "Secret-1")).StatusCode);
        var token = await SignInAsync(_client, url, "Admin@example.com", "Secret-1");
        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(HttpMethod.Get, url + "/ui-api/license", token)).StatusCode);

        _server.StopWebHost();
        url = _server.StartWebHost();
        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(HttpMethod.Get, url + "/ui-api/license", token)).StatusCode);
    }

    [Theory]
    [InlineData("application/json")]
    [InlineData("application/json, text/json")]
    public async Task RequestWithoutTokenGetsTheLinkToTheTokenEndpoint(string accept)
    {
        var url = _server.StartWebHost();
        using var request = new HttpRequestMessage(HttpMethod.Get, url + "/ui-api/license");
        request.Headers.TryAddWithoutValidation("Accept", accept);
        var response = await _client.SendAsync(request);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("Bearer", response.Headers.WwwAuthenticate.Single().Scheme);
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
        var link = JObject.Parse(await response.Content.ReadAsStringAsync())["links"]!.Single();
        Assert.Equal(url + "/api/token", (string)link["href"]!);
    }

    [Fact]
    public async Task SignedInUserWithoutTheRightIsForbidden()
    {
        // Without a license only one user has a seat: here it is a user in no role.
        using var server = new TestServer();
        var users = server.Get<IUserService>();
        await users.CreateUserAsync(users.CreateUserSource("bob@example.com", lockSecret: "s"), CancellationToken.None);
        await users.UnlockUserAsync(users.CreateUserSource("bob@example.com", password: "Bob-pass", token: "t", cookieSecret: "c", lockSecret: "s"), CancellationToken.None);
        var url = server.StartWebHost();
        var token = await SignInAsync(_client, url, "bob@example.com", "Bob-pass");

        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, url + "/ui-api/license", token, "{\"licenseType\":\"trial\"}")).StatusCode);
    }

    [Fact]
    public void KeyRepositoryStoresEncryptedFilesAndDropsBrokenOnes()
    {
        var repository = new AppSettingsXmlRepository(_server.AppSettings.GetSnapshot(), NullLoggerFactory.Instance);
        Assert.Empty(repository.GetAllElements());
        repository.StoreElement(new XElement("key", new XAttribute("id", "1")), "key-1");
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), "../escape"));

        var dir = Path.Combine(_server.DataDir, "Authentication", "xelements");
        Assert.ThrowsAny<System.Xml.XmlException>(() => XDocument.Load(Path.Combine(dir, "key-1.xml")));
        File.WriteAllText(Path.Combine(dir, "broken.xml"), "<key />");

        Assert.Equal("1", (string?)repository.GetAllElements().Single().Attribute("id"));
        Assert.False(File.Exists(Path.Combine(dir, "broken.xml")));
    }
}
