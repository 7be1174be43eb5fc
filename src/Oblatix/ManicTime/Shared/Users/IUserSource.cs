using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

public record UserDetails(string? Name, string? Email);

/// <summary>
/// Where a user comes from: its type and its key within that type.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}

/// <summary>
/// A user of the built-in type: the user name is the e-mail address, and the key is its lower case.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public ManicTimeUser(string username, string? displayName, string? password, string? token, string? cookieSecret, string? lockSecret, string? passwordResetSecret)
    {
        Username = username;
        DisplayName = displayName;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public string UserType => "ManicTime";
    public string UserKey => Username.ToLowerInvariant();
    public string Username { get; }
    public string? DisplayName { get; }
    public string? Password { get; }
    public string? Token { get; }
    public string? CookieSecret { get; }
    public string? LockSecret { get; }
    public string? PasswordResetSecret { get; }
    public DateTime? PasswordResetDate { get; set; }

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Username));
    }
}

public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);

public class UserNotFoundException : Exception
{
}
