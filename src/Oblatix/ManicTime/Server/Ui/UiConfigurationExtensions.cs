/*
 * Sets up a middleware that authenticates UI requests whose request type asks for more than
 * anonymous access. It matches only routes to the UiRequests controller's Post action that carry a
 * requestName route value. It then resolves the request type by name and reads its
 * UiRequestAttribute. When access is not anonymous, it authenticates with the default
 * authorization policy. The middleware never ends the request itself: the next delegate runs in
 * every case.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
    public static IApplicationBuilder UseUi(this IApplicationBuilder app)
    {
        return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
    }
}

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// If route values are empty, for example because routing has not run yet, no request name is
    /// found and nothing is authenticated.
    /// </summary>
    public async Task Invoke(HttpContext context)
    {
        var requestName = GetUiRequestName(context.GetRouteData());
        if(requestName != null)
        {
            await AuthenticateUiRequestAsync(context, requestName);
        }
        await _next(context);
    }

    static string? GetUiRequestName(RouteData routeData)
    {
        if(routeData.Values["controller"] as string == "UiRequests" && routeData.Values["action"] as string == "Post")
        {
            if(routeData.Values["requestName"] is string requestName)
            {
                return requestName;
            }
        }
        return null;
    }

    static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        var requestTypeCache = context.RequestServices.GetRequiredService<RequestTypeCache>();
        var requestType = requestTypeCache.GetType(requestName);
        // Only an attribute declared on the type itself counts, because inherit is false.
        var requestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);
        // An unknown request name or a missing attribute counts as anonymous access, which needs no
        // authentication.
        var access = requestAttribute?.Access ?? UiRequestAccess.Anonymous;
        if(access != UiRequestAccess.Anonymous)
        {
            var authorizationPolicyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            var authorizationPolicy = await authorizationPolicyProvider.GetDefaultPolicyAsync();
            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
            // The result is discarded, so a failed authentication does not stop the request here.
            await policyEvaluator.AuthenticateAsync(authorizationPolicy, context);
        }
    }
}
