using System.Net;
using System.Text;
using System.Text.Json;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Shared.Productivity;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Ui;

namespace Server.Tests;

public class ServerHelpersTests
{
    private sealed class CollectingChannel : ITelemetryChannel
    {
        public List<ITelemetry> Sent { get; } = new();
        public bool? DeveloperMode { get; set; }
        public string? EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Sent.Add(item);
        public void Flush() { }
        public void Dispose() { }
    }

    // The program's Startup in a child scope of its container, as WebHost runs it; the items go through the chain.
    private static (List<ITelemetry> Sent, List<ITelemetryProcessor> Chain) RunChain(ITelemetry[] items, params (string, string)[] settings)
    {
        using var server = new TestServer(settings);
        Directory.CreateDirectory(server.DataDir);
        using var host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(server.Get<IContainer>()))
            .ConfigureWebHost(web => web.UseKestrel().UseUrls("http://127.0.0.1:0").UseStartup(_ => new Startup(server.Get<IContainer>(), [])))
            .Build();
        host.Start();
        var sink = host.Services.GetRequiredService<TelemetryConfiguration>().DefaultTelemetrySink;
        var channel = new CollectingChannel();
        sink.TelemetryChannel = channel;
        Array.ForEach(items, sink.TelemetryProcessors[0].Process);
        return (channel.Sent, sink.TelemetryProcessors.ToList());
    }

    private static ITelemetry Event(string category) => new EventTelemetry("e") { Properties = { ["CategoryName"] = category } };

    [Fact]
    public void SamplingKeepsTracesAtSeverityExcludedCategoriesAndExcludedTypes()
    {
        ITelemetry[] items =
        [
            new TraceTelemetry("info", SeverityLevel.Information), new TraceTelemetry("warning", SeverityLevel.Warning),
            new TraceTelemetry("error", SeverityLevel.Error), new TraceTelemetry("none"),
            Event("oblatix.ManicTime.Api"), Event("Microsoft.AspNetCore"), new EventTelemetry("no category"),
            new RequestTelemetry(), new ExceptionTelemetry(new InvalidOperationException()),
        ];
        var (sent, chain) = RunChain(items,
            ("appInsights:sampling:percentage", "0"),
            ("appInsights:sampling:excludedTypes:0", "Request"),
            ("appInsights:sampling:excludedTypes:1", "Exception"),
            ("appInsights:sampling:excludedCategories:0", "Oblatix"),
            ("appInsights:sampling:excludedMinSeverityLevel", "Warning"));

        Assert.Equal([items[1], items[2], items[4], items[7], items[8]], sent);
        var extended = chain.FindIndex(p => p is ExtendedSamplingTelemetryProcessor);
        Assert.IsType<SamplingTelemetryProcessor>(chain[extended + 1]);
        Assert.DoesNotContain(chain, p => p is AdaptiveSamplingTelemetryProcessor);
    }

    [Theory]
    [InlineData("150")]
    [InlineData(null)]
    public void SamplingOutOfRangeOrMissingLeavesChainAlone(string? percentage)
    {
        ITelemetry[] items = [new TraceTelemetry("info", SeverityLevel.Information), Event("Microsoft.AspNetCore")];
        var settings = percentage == null ? [] : new[] { ("appInsights:sampling:percentage", percentage) };
        var (sent, chain) = RunChain(items, [.. settings, ("appInsights:sampling:excludedCategories:0", "Oblatix")]);

        Assert.Equal(items, sent);
        Assert.DoesNotContain(chain, p => p is ExtendedSamplingTelemetryProcessor or SamplingTelemetryProcessor);
    }

    private static HttpContext Request(string ip, string path, string? device = null, string? environment = null, bool requestId = false)
    {
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Parse(ip);
        context.Request.Path = path;
        if (device != null) context.Request.Headers["ManicTime-Env-DeviceSystemName"] = device;
        if (environment != null) context.Request.Headers["ManicTime-Env-EnvironmentId"] = environment;
        if (requestId) context.Request.Headers["X-Request-ID"] = "1";
        return context;
    }

    [Theory]
    [InlineData(true, false, false, true)]
    [InlineData(false, true, true, true)]
    [InlineData(false, true, false, false)]
    [InlineData(false, false, true, false)]
    public void RequestMatcherNeedsDebugLogOrRequestIdWithLogAll(bool debugLog, bool logAll, bool requestId, bool expected)
    {
        var matcher = RequestMatcher.Create(() => debugLog, new RequestLoggingSettings { LogAllDebugRequests = logAll }, NullLogger<RequestMatcher>.Instance);

        Assert.Equal(expected, matcher.IsMatch(Request("10.0.0.1", "/api", requestId: requestId)));
    }

    [Theory]
    [InlineData("10.0.0.1,bad", null, null, null, "10.0.0.1", "/a", null, null, true)]
    [InlineData("10.0.0.1", null, null, null, "10.0.0.2", "/a", null, null, false)]
    [InlineData("bad", null, null, null, "10.0.0.1", "/a", null, null, false)]
    [InlineData(null, "/api/x", null, null, "10.0.0.1", "/api/x/", null, null, true)]
    [InlineData(null, "/api/x", null, null, "10.0.0.1", "/api/xy", null, null, false)]
    [InlineData(null, "/api/*", null, null, "10.0.0.1", "/api/x/y", null, null, true)]
    [InlineData(null, "/other,/api/*", null, null, "10.0.0.1", "/apix", null, null, false)]
    [InlineData(null, null, "pc1", "e1", "10.0.0.1", "/a", "pc1", "e1", true)]
    [InlineData(null, null, "pc1", null, "10.0.0.1", "/a", null, null, false)]
    [InlineData(null, null, null, "e1", "10.0.0.1", "/a", "pc1", "e2", false)]
    public void RequestMatcherAppliesEveryFilterThatIsSet(string? addresses, string? paths, string? devices, string? environments,
        string ip, string path, string? device, string? environment, bool expected)
    {
        var settings = new RequestLoggingSettings
        {
            Addresses = addresses?.Split(','), Paths = paths?.Split(','), DeviceNames = devices?.Split(','), EnvironmentIds = environments?.Split(','),
        };
        var matcher = RequestMatcher.Create(() => true, settings, NullLogger<RequestMatcher>.Instance);

        Assert.Equal(expected, matcher.IsMatch(Request(ip, path, device, environment)));
    }

    private record Item(string Name, int Count);

    private static async IAsyncEnumerable<Item> Items(CancellationTokenSource? cancelWhileProducingSecond = null)
    {
        yield return new Item("a", 1);
        await Task.Yield();
        cancelWhileProducingSecond?.Cancel();
        yield return new Item("b", 2);
    }

    [Fact]
    public async Task NdJsonWriterWritesOneCamelCaseLinePerItemInOrderAndFinishesTheLineWhenCancelled()
    {
        const string Lines = "{\"name\":\"a\",\"count\":1}\n{\"name\":\"b\",\"count\":2}\n";
        using var stream = new MemoryStream();
        await Items().WriteToNdJsonStreamAsync(stream);
        Assert.Equal(Lines, Encoding.UTF8.GetString(stream.ToArray()));

        using var cancelled = new MemoryStream();
        using var source = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Items(source).WriteToNdJsonStreamAsync(cancelled, source.Token));
        Assert.Equal(Lines, Encoding.UTF8.GetString(cancelled.ToArray()));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(2)]
    public async Task GroupReportModelCarriesGroupAndOptionalProductivityTypeAndGoesOutWithItsSeconds(int? productivityType)
    {
        var group = new TopGroup((ReportGroupType)3, "key", "Name", "#ff0000", true, TimeSpan.FromMinutes(1.5));

        var model = GroupReportModel.Create(group, (ProductivityType?)productivityType, 7, 2);

        var expected = productivityType == null ? null : new ProductivityTypeModel(productivityType.Value);
        Assert.Equal(new GroupReportModel(3, "key", "Name", "#ff0000", true, expected, 7, 2, new TimeSpanSeconds(90)), model);

        var context = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
        await UiRequestJsonOutputFormatter.Default.WriteResponseBodyAsync(
            new OutputFormatterWriteContext(context, (s, e) => new StreamWriter(s, e), typeof(GroupReportModel), model), Encoding.UTF8);
        var json = Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray());
        Assert.Contains("\"totalSeconds\": 90\n", json);
        Assert.Equal(model, JsonSerializer.Deserialize<GroupReportModel>(json, UiRequestJsonOptions.Default));
    }

    [Fact]
    public void UpdatedActivitiesLinkKeepsTheTimeRangeWithoutATimestamp()
    {
        var context = new DefaultHttpContext { Request = { Scheme = "http", Host = new HostString("server") } };
        var uris = new Uris(new UrlHelper(new HttpContextAccessor { HttpContext = context }));
        Assert.Equal("http://server/api/timelines/t1/activities?fromTime=2026-01-01T00:00:00&toTime=2026-01-02T00:00:00",
            uris.TimelineUpdatedActivities("t1", new DateTime(2026, 1, 1), new DateTime(2026, 1, 2), null!));
    }
}
