/*
 * Builds and runs the server's ASP.NET Core host. Initialize configures a generic host on Kestrel
 * that takes its services from a child lifetime scope of the Autofac container, listens on the
 * "urls" setting, and constructs the startup class from the container and the extra controller
 * assemblies. Start needs Initialize first, or it returns false; it runs all startup services
 * before the host starts, then records the bound address. Stop waits up to 30 seconds, and Dispose
 * releases the host.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Runs Kestrel on the generic host; its services live in a child scope of the program's container.
/// </summary>
public class WebHost : IWebHost
{
    private readonly IContainer _container;
    private readonly GlobalAppSettings _appSettings;
    private IHost? _host;

    public WebHost(IContainer container, GlobalAppSettings appSettings)
    {
        _container = container;
        _appSettings = appSettings;
    }

    public string? Url { get; private set; }

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, ILoggerProvider loggerProvider) where TStartup : class
    {
        // With no "urls" setting, the host binds only to loopback on port 8080.
        var urls = _appSettings.GetSnapshot().Get<string>("urls") ?? "http://127.0.0.1:8080";
        _host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_container))
            .ConfigureLogging(logging =>
            {
                // The container's own logging may already write through the same provider.
                if (!_container.Resolve<IEnumerable<ILoggerProvider>>().Contains(loggerProvider))
                {
                    logging.AddProvider(loggerProvider);
                }
            })
            .ConfigureWebHost(web => web
                .UseKestrel()
                .UseUrls(urls)
                .UseStartup(_ => (TStartup)Activator.CreateInstance(typeof(TStartup), _container, additionalControllerAssemblies)!))
            .Build();
    }

    public bool Start()
    {
        if (_host == null)
        {
            return false;
        }

        // Startup services finish synchronously before Kestrel starts accepting requests.
        _container.Resolve<StartupServiceController>().StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
        _host.Start();
        // Read after the host starts, because the server reports its bound addresses only then;
        // Url stays null when none are reported.
        Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        ApplicationLog.WriteInfo("Server listening on " + Url);
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        _host?.StopAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _host?.Dispose();
        // After this, Start returns false and Stop does nothing until Initialize runs again.
        _host = null;
    }
}
