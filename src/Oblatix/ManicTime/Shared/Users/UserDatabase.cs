/*
 * Stores users in the "users" collection keyed by the decimal UserId. It answers every query by
 * loading all users and filtering them in memory with UserDatabaseQuery.Matches. Saving gives a
 * new user its id first, and updates run the save through a Polly policy that the caller supplies.
 */
using Oblatix.ManicTime.Shared.DocumentDb;
using Polly;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users a query gives: by default every user that is not marked as deleted, archived ones
/// included.
/// </summary>
public record UserDatabaseQuery
{
    /// <summary>
    /// Shared instance; its properties are init-only and the With methods return copies, so it
    /// cannot be changed.
    /// </summary>
    public static readonly UserDatabaseQuery All = new();

    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }
    public int[]? UserIds { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    /// <summary>
    /// A null filter accepts any value, but an empty UserIds array accepts no user; type and key
    /// compare case-sensitively, so callers pass keys in their stored form.
    /// </summary>
    public bool Matches(ServerUser user)
    {
        return (IncludeArchived || !user.Archived)
               && (IncludeMarkedAsDeleted || !user.Deleted)
               && (UserIds == null || UserIds.Contains(user.UserId))
               && (UserType == null || user.UserType == UserType)
               && (UserKey == null || user.UserKey == UserKey);
    }
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    Task<List<ServerUser>[]> GetDuplicateUsernamesAsync();

    /// <summary>
    /// Stores the user; a new user (UserId 0) gets the next id.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task UpdateAsync(ServerUser user, IAsyncPolicy retryPolicy, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken = default);
}

public class UserDatabase : DocumentCollection<ServerUser>, IUserDatabase
{
    public UserDatabase(DocumentDatabase database) : base(database, "users")
    {
    }

    protected override string GetId(ServerUser document) => document.UserId.ToString();

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        return (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(query.Matches).ToArray();
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken)
    {
        return GetAsync(UserDatabaseQuery.All, cancellationToken);
    }

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
    {
        return GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
    }

    /// <summary>
    /// Groups all users not marked as deleted by user name, ignoring case, so "joe", "JOE" and
    /// "joe" form one group of three; users whose name is unique are dropped.
    /// </summary>
    public async Task<List<ServerUser>[]> GetDuplicateUsernamesAsync()
    {
        return (await GetAllUsersAsync(CancellationToken.None).ConfigureAwait(false))
            .GroupBy(a => a.Username, StringComparer.OrdinalIgnoreCase)
            .Where(a => a.Count() > 1)
            .Select(a => a.ToList())
            .ToArray();
    }

    public override async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // The new id goes on a copy; the caller's record keeps 0, so callers must use the returned
        // user.
        if (user.UserId == 0)
        {
            user = user with { UserId = await NextIdAsync(cancellationToken).ConfigureAwait(false) };
        }
        return await base.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public Task UpdateAsync(ServerUser user, IAsyncPolicy retryPolicy, CancellationToken cancellationToken)
    {
        // Each attempt the policy makes calls SaveAsync again, with the token the policy passes.
        return retryPolicy.ExecuteAsync(ct => SaveAsync(user, ct), cancellationToken);
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken = default)
    {
        // Uses the same decimal form of the id as GetId.
        return DeleteAsync(userId.ToString(), cancellationToken);
    }
}
