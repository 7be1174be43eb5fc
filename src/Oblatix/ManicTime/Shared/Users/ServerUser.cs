/*
 * Models a stored user and the account steps it goes through: an invitation locked by a secret,
 * unlocking with credentials, password reset, archiving, deactivation and delete marking. The
 * copies these methods return are not stored by them; a caller saves them, for example through
 * IUserDatabase.SaveAsync.
 */
namespace Oblatix.ManicTime.Shared.Users;

public enum UserLoginSource
{
    ManicTimeServer,
    Windows,
}

/// <summary>
/// A stored user. The methods that change a user return a changed copy; the settable properties
/// are edited in place by the directory updates.
/// </summary>
public record ServerUser
{
    /// <summary>
    /// Left at 0 by CreateNew; UserDatabase.SaveAsync treats 0 as a new user and assigns the next
    /// id.
    /// </summary>
    public int UserId { get; init; }
    public Guid UserGuid { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public int Status { get; init; }
    public int? PrimaryTeamId { get; init; }
    public string? MailError { get; init; }
    public string? AliasOf { get; set; }
    public bool Archived { get; init; }
    public bool Deleted { get; set; }

    /// <summary>
    /// Compared case-sensitively: only a type of exactly "Windows" maps to Windows, and any other
    /// type, "ManicTime" included, maps to ManicTimeServer.
    /// </summary>
    public UserLoginSource Source => UserType == "Windows" ? UserLoginSource.Windows : UserLoginSource.ManicTimeServer;

    /// <summary>
    /// Status is 1 for an invited user and 0 for one created from its source.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string? email,
        string? password, string? token, string? cookieSecret, string? lockSecret, int status, int? primaryTeamId)
    {
        // UserId stays 0 and the reset secret and date stay null; a fresh Guid is drawn on every
        // call.
        return new ServerUser
        {
            UserGuid = Guid.NewGuid(),
            UserType = userType,
            UserKey = userKey,
            Username = username,
            DisplayName = displayName,
            Email = email,
            Password = password,
            Token = token,
            CookieSecret = cookieSecret,
            LockSecret = lockSecret,
            Status = status,
            PrimaryTeamId = primaryTeamId,
        };
    }

    /// <summary>
    /// Gives a separate record, so the settable properties can be edited without changing the
    /// instance other code holds.
    /// </summary>
    public ServerUser ToEditableCopy() => this with { };

    public ServerUser Archive() => this with { Archived = true };

    /// <summary>
    /// Archives the user and clears password, token and cookie secret; the lock secret and the
    /// reset secret and date are kept.
    /// </summary>
    public ServerUser Deactivate() => this with { Archived = true, Password = null, Token = null, CookieSecret = null };

    /// <summary>
    /// Only marks the user; the default UserDatabaseQuery leaves marked users out.
    /// </summary>
    public ServerUser Delete() => this with { Deleted = true };

    /// <summary>
    /// A null e-mail keeps the stored one.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey, string? email = null)
        => this with { Username = username, DisplayName = displayName, UserKey = userKey, Email = email ?? Email };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// Clears the lock secret and sets all three credentials in one copy.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret)
        => this with { LockSecret = null, Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
        => this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>
    /// Clears the reset secret and date first, so after a reset neither remains next to the new
    /// credentials.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret)
        => RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// Produces the same copy as ResetPassword.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) => ResetPassword(password, token, cookieSecret);

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}
