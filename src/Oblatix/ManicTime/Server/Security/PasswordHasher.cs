/*
 * Wraps ASP.NET Core Identity's password hasher and turns 32 random bytes into a 64-character
 * uppercase hex token.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

public class PasswordHasher
{
    private readonly PasswordHasher<object> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(this, password);

    /// <summary>
    /// Any result other than Failed counts as a match, including one that asks for a rehash.
    /// </summary>
    public bool VerifyPassword(string passwordHash, string password)
        => _hasher.VerifyHashedPassword(this, passwordHash, password) != PasswordVerificationResult.Failed;
}

public class TokenGenerator
{
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
