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

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var role in await GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (role.Users.Contains(userId))
            {
                await SaveAsync(role with { Users = role.Users.Where(a => a != userId).ToArray() }, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
