using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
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
