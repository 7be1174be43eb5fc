using Autofac;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in of users of the built-in type: the store of the keys that protect the bearer tokens and
/// the first administrator.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<AppSettingsXmlRepository>().SingleInstance();
        builder.RegisterType<AdministratorStartupService>().As<IStartupService>().SingleInstance();
    }
}
