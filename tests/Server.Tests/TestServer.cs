/*
 * Gives each test its own server. A fresh folder under the temp path holds the data, and the
 * settings come from appsettings.json with test values layered on top. The program's container is
 * built lazily on first use, with its startup services started. A web host can be started on a
 * free loopback port. Dispose stops the host, stops the services and disposes the container, then
 * deletes the folder.
 */
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Server.Shell;

namespace Server.Tests;

/// <summary>
/// A temporary data folder with the program's settings, and the program's container built on it.
/// </summary>
public sealed class TestServer : IDisposable
{
    public TestServer(params (string Key, string Value)[] settings)
    {
        CipherSettingsLoader.ApplyKey();
        CipherSettingsLoader.ApplyIv();
        DataDir = Path.Combine(Path.GetTempPath(), "server-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDir);
        // A process-wide static, set here before Services builds the container.
        StorageConfigurationStartupService.DefaultProviderName = "SQLite";
        AppSettings = CreateSettings(DataDir, settings);
        // Set only when no writer exists yet, so every TestServer in a process shares the first
        // one.
        ApplicationLog.Writer ??= new FileLoggerWriter(Path.Combine(Path.GetTempPath(), "server-tests"));
    }

    public string DataDir { get; }

    public GlobalAppSettings AppSettings { get; }

    public static GlobalAppSettings CreateSettings(string dataDir, params (string Key, string Value)[] settings)
    {
        // Later sources override earlier ones: test pairs override appsettings.json, and dataDir
        // and urls, appended last, override any same keys passed in. Port 0 lets the operating
        // system pick a free port.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .AddInMemoryCollection(settings.Select(a => new KeyValuePair<string, string?>(a.Key, a.Value)).Append(new("dataDir", dataDir)).Append(new("urls", "http://127.0.0.1:0")))
            .Build();
        return new GlobalAppSettings(configuration);
    }

    private IServiceProvider? _services;

    /// <summary>
    /// The container as the program builds it, with its startup services started.
    /// </summary>
    public IServiceProvider Services
    {
        get
        {
            // Building is deferred, so tests that only need the settings never start the services.
            if (_services == null)
            {
                _services = AutofacConfiguratorFactory.Create(AppSettings, new ServerStartupArguments([])).Configure();
                _services.GetRequiredService<StartupServiceController>().StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            return _services;
        }
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    private WebHostController? _webHostController;

    /// <summary>
    /// Starts the server on a free port as Program does, and gives its URL.
    /// </summary>
    public string StartWebHost()
    {
        _webHostController = new WebHostController(AppSettings, ApplicationLog.Writer!, () => TimeSpan.Zero);
        return _webHostController.Initialize<Startup>(new ServerStartupArguments([]), [], start: true)!;
    }

    public void StopWebHost()
    {
        _webHostController?.Stop("test");
        _webHostController = null;
    }

    public void Dispose()
    {
        StopWebHost();
        if (_services != null)
        {
            // Done only when Services was used; the services get ten seconds to stop before the
            // container is disposed.
            _services.GetRequiredService<StartupServiceController>().StopAllServicesAsync(TimeSpan.FromSeconds(10), CancellationToken.None).GetAwaiter().GetResult();
            _services.GetRequiredService<IContainer>().Dispose();
        }
        try
        {
            // An IOException, for example from a file still open, leaves the folder behind instead
            // of failing the test.
            Directory.Delete(DataDir, true);
        }
        catch (IOException)
        {
        }
    }
}
