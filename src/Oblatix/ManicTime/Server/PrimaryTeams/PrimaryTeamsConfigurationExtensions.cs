/*
 * Registers the primary-team services with Autofac.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamsConfigurationExtensions
{
    public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
    {
        // Singletons, so the observer and the startup service are given the same scheduler
        // instance.
        builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();
        return builder;
    }
}
