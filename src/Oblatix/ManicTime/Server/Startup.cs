/*
 * Registers services and builds the HTTP pipeline: Application Insights, an Autofac key
 * repository, bearer token authentication, and MVC controllers with Newtonsoft JSON from this
 * assembly plus the extra assemblies given to the constructor. A request passes through routing,
 * the ROPCG response middleware, authentication, the user-context middleware, the UI,
 * authorization and an exception mapper before reaching a controller.
 */
using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The HTTP pipeline: MVC controllers of this assembly and the additional ones, behind bearer token
/// sign-in and the signed-in user's context.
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
        services.AddAutofacKeyRepository(_container);
        // Bearer tokens are the default scheme, so UseAuthentication fills HttpContext.User from
        // them.
        services.AddAuthentication(BearerTokenDefaults.AuthenticationScheme).AddBearerToken();
        services.AddAuthorization();
        var mvc = services.AddControllers().AddNewtonsoftJson().AddApplicationPart(typeof(Startup).Assembly);
        foreach (var assembly in _additionalControllerAssemblies)
        {
            mvc.AddApplicationPart(assembly);
        }
    }

    public void Configure(IApplicationBuilder app)
    {
        app.ConfigureAppInsights();
        app.UseRouting();
        app.UseMiddleware<RopcgResponseMiddleware>();
        app.UseAuthentication();
        // Must follow UseAuthentication, since it reads the claims that authentication sets on the
        // request.
        app.UseMiddleware<UserContextMiddleware>();
        app.UseUi();
        app.UseAuthorization();
        // Placed just before the endpoints, the mapper wraps controller execution; exceptions
        // thrown by earlier middleware pass it by.
        app.Use(AnswerExceptionsAsync);
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }

    /// <summary>
    /// A refused operation is answered 403, a missing thing 404 and a refused request 400.
    /// </summary>
    private static async Task AnswerExceptionsAsync(HttpContext context, RequestDelegate next)
    {
        try
        {
            await next(context);
        }
        catch (Exception ex) when (!context.Response.HasStarted && ex is UnauthorizedAccessException or NotFoundException or OperationValidationException)
        {
            // Only the three filtered types reach here, so the default arm is
            // OperationValidationException; the filter skips started responses because their
            // status can no longer change.
            context.Response.StatusCode = ex switch
            {
                UnauthorizedAccessException => StatusCodes.Status403Forbidden,
                NotFoundException => StatusCodes.Status404NotFound,
                _ => StatusCodes.Status400BadRequest,
            };
            // The exception message becomes the plain response body.
            await context.Response.WriteAsync(ex.Message);
        }
    }
}
