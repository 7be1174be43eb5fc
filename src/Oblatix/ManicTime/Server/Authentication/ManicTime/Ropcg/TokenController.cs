/*
 * Answers the token endpoint's password grant. It checks the grant type, looks up a user of the
 * built-in type by lower-cased username, checks the user's state and password hash, and signs in
 * with the bearer token scheme, which produces the token response.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

/// <summary>
/// The token endpoint: a resource owner password grant for users of the built-in type.
/// </summary>
[Route("api/token")]
public class TokenController : Controller
{
    private readonly IUserDatabase _userDatabase;
    private readonly PasswordHasher _passwordHasher;

    public TokenController(IUserDatabase userDatabase, PasswordHasher passwordHasher)
    {
        _userDatabase = userDatabase;
        _passwordHasher = passwordHasher;
    }

    [HttpPost]
    public async Task<IActionResult> Post([FromForm(Name = "grant_type")] string? grantType, [FromForm] string? username, [FromForm] string? password, CancellationToken cancellationToken)
    {
        // Any other grant type, a missing one included, gets unsupported_grant_type before the
        // form fields are read.
        if (grantType != "password")
        {
            return BadRequest(new { error = "unsupported_grant_type" });
        }

        // An empty username or password skips the lookup and ends in invalid_grant; the key is
        // matched in lower case, so "Admin" and "admin" find the same user.
        var user = string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)
            ? null
            : (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLowerInvariant()), cancellationToken)).SingleOrDefault();
        // A locked user (non-null lock secret), an archived one or one without a hash gets the
        // same invalid_grant as a wrong password.
        if (user is not { LockSecret: null, Archived: false, Password: not null } || !_passwordHasher.VerifyPassword(user.Password, password!))
        {
            return BadRequest(new { error = "invalid_grant" });
        }

        // The token's identity carries only the user ID and the username.
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], BearerTokenDefaults.AuthenticationScheme);
        return SignIn(new ClaimsPrincipal(identity), BearerTokenDefaults.AuthenticationScheme);
    }
}
