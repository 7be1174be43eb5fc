/*
 * On Windows, registers WindowsActiveDirectoryApi as a single shared IActiveDirectoryApi. On other
 * systems the builder is returned unchanged.
 */
using Autofac;
using Oblatix.ManicTime.Server.ActiveDirectory;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
#pragma warning disable CA1416
        if (OperatingSystem.IsWindows())
            builder.RegisterType<WindowsActiveDirectoryApi>()
                .As<IActiveDirectoryApi>()
                .SingleInstance();
#pragma warning restore CA1416

        return builder;
    }
}
