using Autofac;

/// <summary>
/// Autofac module registering the license loader and <see cref="LicenseSyncService"/> as singletons.
/// </summary>
public class LicenseSyncModule : Module
{
    /// <summary>
    /// Both types are single instances, so every resolution from the container shares one loader
    /// and one service.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseLoader>().SingleInstance();
        builder.RegisterType<LicenseSyncService>().SingleInstance();
    }
}
