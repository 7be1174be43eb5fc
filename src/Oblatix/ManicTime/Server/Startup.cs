using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The HTTP pipeline: MVC controllers of this assembly and the additional ones.
/// </summary>
public class Startup
{
    private readonly IContainer _container;
    private readonly Assembly[] _additionalControllerAssemblies;

    public Startup(IContainer container, Assembly[] additionalControllerAssemblies)
    {
        _container = container;
        _additionalControllerAssemblies = additionalControllerAssemblies;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddApplicationInsightsTelemetry();
        var mvc = services.AddControllers().AddNewtonsoftJson();
        foreach (var assembly in _additionalControllerAssemblies)
        {
            mvc.AddApplicationPart(assembly);
        }
    }

    public void Configure(IApplicationBuilder app)
    {
        app.ConfigureAppInsights();
        app.UseRouting();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
