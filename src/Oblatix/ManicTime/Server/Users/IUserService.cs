/*
 * Declares the server's user management: creating users from user sources or getting them, locking
 * and unlocking, password reset flows, deactivation, deletion, e-mail, mail error and primary-team
 * changes, and clean-up of deleted references, expired resets and duplicate names. It also covers
 * license and seat checks, and which ServerUserOperations the current user may perform on given
 * users.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    bool CanEditUsers { get; }

    /// <summary>
    /// Only the username is required; the display name, password, token and secrets default to
    /// null.
    /// </summary>
    IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);

    Task<ServerUser> CreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);

    Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);

    Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken);

    Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken);

    Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken);

    Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken);

    Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken);

    Task Delete(int userId, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);

    Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken);

    Task RenameDuplicateUsernames(CancellationToken cancellationToken);

    Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default);

    Task<bool> HasAvailableSeatsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes the acting user's id separately from the users whose operations are computed, and
    /// returns each set of operations as read-only.
    /// </summary>
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);

    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperations(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken);

    Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default);

    Task<bool> HasPermissionAsync(ServerUserOperation serverUserOperation, int currentUserId, ServerUser user, CancellationToken cancellationToken);
}
