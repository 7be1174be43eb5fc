/*
 * Keeps server roles as documents keyed by RoleId. A user's operations come from every role that
 * lists the user, and membership in the administrators role grants every Operation value whatever
 * that role stores. Adding to the administrators role creates the role when it is missing, and
 * removal rewrites only the roles that list the user.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public record ServerRole(string RoleId, string Name, int[] Users, Operation[] Operations);

/// <summary>
/// The server roles: each lists its users and the operations it grants; the built-in
/// administrators role grants every operation.
/// </summary>
public class ServerRoleDatabase : DocumentCollection<ServerRole>
{
    public const string AdministratorsRoleId = "administrators";

    public ServerRoleDatabase(DocumentDatabase database) : base(database, "serverRoles")
    {
    }

    protected override string GetId(ServerRole document) => document.RoleId;

    /// <summary>
    /// The operations of the roles that list the user.
    /// </summary>
    public async Task<Operation[]> GetOperationsAsync(int userId, CancellationToken cancellationToken)
    {
        // Example: roles granting EditTimelines and EditTimelines plus ViewUsers give both
        // operations once; a user in no role gets an empty array.
        var roles = (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.Users.Contains(userId)).ToArray();
        return roles.Any(a => a.RoleId == AdministratorsRoleId) ? Enum.GetValues<Operation>() : roles.SelectMany(a => a.Operations).Distinct().ToArray();
    }

    public async Task AddUserToAdministratorsAsync(int userId, CancellationToken cancellationToken)
    {
        var role = await GetAsync(AdministratorsRoleId, cancellationToken).ConfigureAwait(false) ?? new ServerRole(AdministratorsRoleId, "Administrators", [], []);
        // Distinct keeps a repeated add from listing the user twice; a missing role is created
        // with no operations of its own.
        await SaveAsync(role with { Users = role.Users.Append(userId).Distinct().ToArray() }, cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        // Each affected role is saved separately, so a failure partway leaves earlier roles
        // already updated.
        foreach (var role in await GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (role.Users.Contains(userId))
            {
                await SaveAsync(role with { Users = role.Users.Where(a => a != userId).ToArray() }, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
