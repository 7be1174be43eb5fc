/*
 * Builds the program's dependency injection container. Configure first fills a ServiceCollection
 * with logging and two option registrations, copies it into an Autofac builder, and then registers
 * settings, storage, startup services, the web host and the services of each area, most as single
 * instances. Startup services are registered as IStartupService in several places, including
 * inside modules, and a collection of them resolves in registration order. The finished container
 * registers itself so that components can resolve IContainer, and the caller receives it wrapped
 * in an AutofacServiceProvider.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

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
            // The application log writer is added as a provider only when it exists; without it,
            // this call adds no provider of its own.
            if (ApplicationLog.Writer != null)
            {
                logging.AddProvider(ApplicationLog.Writer);
            }
        });
        // Options, not an instance: the web host's own IOptions<> registration overrides the container's.
        services.AddOptions<AppInsightsSamplingSettings>().Configure<IGlobalAppSettingsSnapshot>((options, settings) =>
        {
            // A missing section yields default settings. The tuple copies the four values onto the
            // options instance that the options system builds, because Configure fills an existing
            // object rather than returning one.
            var bound = settings.Get<AppInsightsSamplingSettings>("appInsights.sampling") ?? new();
            (options.Percentage, options.ExcludedTypes, options.ExcludedCategories, options.ExcludedMinSeverityLevel) =
                (bound.Percentage, bound.ExcludedTypes, bound.ExcludedCategories, bound.ExcludedMinSeverityLevel);
        });
        // The sampling chain of ConfigureAppInsights takes the place of the default adaptive sampling, which
        // would otherwise mark every item as sampled before it.
        services.AddOptions<ApplicationInsightsServiceOptions>().Configure<IOptions<AppInsightsSamplingSettings>>((options, sampling) =>
            options.EnableAdaptiveSampling = sampling.Value.Percentage is not (>= 0 and <= 100));
        // The Autofac registrations below come after this copy, so for a type registered in both
        // places, Autofac's last registration is the one resolved.
        builder.Populate(services);

        builder.RegisterInstance(appSettings);
        builder.RegisterInstance(startupArguments);
        // There is no SingleInstance here, so each resolve takes a fresh snapshot. A singleton
        // that depends on it, though, keeps the snapshot it got when it was built.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(TimeProvider.System);
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();

        // Startup services start in this order: storage first.
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();

        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();

        // Users, their stored references and the user context
        builder.RegisterType<UserService>().As<IUserService>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        // One instance serves all three interfaces. Its context sits in a static AsyncLocal, so
        // this single instance still sees each call flow's own user.
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        // These two checkers have no SingleInstance, so every resolve gets a new instance.
        builder.RegisterType<VisibleUsersChecker>();
        builder.RegisterType<TeamMembersChecker>();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<TimelineService>().AsSelf().As<ITimelineService>().SingleInstance();

        // License and WebCat API keys
        builder.RegisterModule<LicenseAutofacModule>();
        builder.RegisterModule<LicenseSyncModule>();
        builder.RegisterType<DocumentVersionStamp>().SingleInstance();
        builder.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<HashedWebCatApiKeyProvider>().SingleInstance();
        // Because the registration is a single instance, the choice between cloud and hashed
        // providers is made once, at first resolve, and a later settings change does not switch
        // it.
        builder.Register<IWebCatApiKeyProvider>(c => c.Resolve<IGlobalAppSettingsSnapshot>().MultitenancyEnabled()
            ? c.Resolve<CloudWebCatApiKeyProvider>()
            : c.Resolve<HashedWebCatApiKeyProvider>()).SingleInstance();

        builder.RegisterActiveDirectory();

        // Sign-in, links and UI requests
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterModule<LinksModule>();
        builder.RegisterType<UrlHelper>();
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        builder.RegisterType<RequestTypeCache>().SingleInstance();

        // Timelines and teams
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<ErrorHelper>();
        // Consumers of IObservable<TeamSaved> receive the Saved stream of the singleton
        // TeamDatabase.
        builder.Register(c => c.Resolve<TeamDatabase>().Saved).As<IObservable<TeamSaved>>();
        builder.RegisterPrimaryTeams();
        // This startup service is registered after the storage service and after the
        // authentication module's administrator service, so it starts after both.
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();

        // The lambda reads the variable when IContainer is resolved, so it sees the container only
        // after Build has assigned it. ExternallyOwned keeps the container from disposing itself
        // when it is disposed.
        IContainer? container = null;
        builder.Register(_ => container!).As<IContainer>().ExternallyOwned();
        container = builder.Build();
        return new AutofacServiceProvider(container);
    }
}
