using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
    {
        return new AutofacConfigurator(appSettings, startupArguments);
    }
}

/// <summary>
/// Builds the program's container: settings, storage, the services of every part and the web host.
/// </summary>
public class AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
{
    public IServiceProvider Configure()
    {
        var builder = new ContainerBuilder();
        var services = new ServiceCollection();
        services.AddLogging(logging =>
        {
            if (ApplicationLog.Writer != null)
            {
                logging.AddProvider(ApplicationLog.Writer);
            }
        });
        // Options, not an instance: the web host's own IOptions<> registration overrides the container's.
        services.AddOptions<AppInsightsSamplingSettings>().Configure<IGlobalAppSettingsSnapshot>((options, settings) =>
        {
            var bound = settings.Get<AppInsightsSamplingSettings>("appInsights.sampling") ?? new();
            (options.Percentage, options.ExcludedTypes, options.ExcludedCategories, options.ExcludedMinSeverityLevel) =
                (bound.Percentage, bound.ExcludedTypes, bound.ExcludedCategories, bound.ExcludedMinSeverityLevel);
        });
        // The sampling chain of ConfigureAppInsights takes the place of the default adaptive sampling, which
        // would otherwise mark every item as sampled before it.
        services.AddOptions<ApplicationInsightsServiceOptions>().Configure<IOptions<AppInsightsSamplingSettings>>((options, sampling) =>
            options.EnableAdaptiveSampling = sampling.Value.Percentage is not (>= 0 and <= 100));
        builder.Populate(services);

        builder.RegisterInstance(appSettings);
        builder.RegisterInstance(startupArguments);
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(TimeProvider.System);
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();

        // Startup services start in this order: storage first.
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();

        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();

        IContainer? container = null;
        builder.Register(_ => container!).As<IContainer>().ExternallyOwned();
        container = builder.Build();
        return new AutofacServiceProvider(container);
    }
}
