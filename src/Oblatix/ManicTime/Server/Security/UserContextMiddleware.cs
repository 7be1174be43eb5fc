/*
 * Resolves the signed-in user from the name-identifier claim, loads the operations that user's
 * server roles grant, and runs the rest of the pipeline inside a user context scope built from the
 * user, those operations and the user's settings scope. Requests with no claim, or whose id
 * matches no user, pass through with no scope.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Runs the rest of a signed-in user's request in that user's context, with the operations its
/// server roles grant.
/// </summary>
public class UserContextMiddleware(RequestDelegate next)
{
    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, IUserContextScopeFactory userContextScopeFactory)
    {
        var userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
        // The claim must hold an integer, or int.Parse throws; SingleOrDefault gives null when no
        // user has that id.
        var user = userId == null ? null : (await userDatabase.GetUsersAsync(context.RequestAborted, int.Parse(userId))).SingleOrDefault();
        if (user == null)
        {
            await next(context);
            return;
        }

        var token = new AuthorizationToken(await serverRoleDatabase.GetOperationsAsync(user.UserId, context.RequestAborted));
        // Disposing the scope after the downstream pipeline finishes keeps the context to this one
        // request.
        using (userContextScopeFactory.Create(new UserContext(user, token, SettingsScopes.User(user.UserId))))
        {
            await next(context);
        }
    }
}
