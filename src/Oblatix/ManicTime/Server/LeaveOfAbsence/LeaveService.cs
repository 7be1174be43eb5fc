/*
 * Two document collections, leaves and leaveTypes, each keyed by the string form of its integer
 * Id.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record Leave(int Id, int UserId, DateOnly Date);

public class LeaveService : DocumentCollection<Leave>
{
    public LeaveService(DocumentDatabase database) : base(database, "leaves")
    {
    }

    protected override string GetId(Leave document) => document.Id.ToString();

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        // Removes every leave whose UserId matches; a user with no leaves leaves the collection
        // unchanged.
        return DeleteWhereAsync(a => a.UserId == userId, cancellationToken);
    }
}

public record LeaveType(int Id, string Name);

public class LeaveTypeDatabase : DocumentCollection<LeaveType>
{
    public LeaveTypeDatabase(DocumentDatabase database) : base(database, "leaveTypes")
    {
    }

    protected override string GetId(LeaveType document) => document.Id.ToString();

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        // The always-true filter deletes every leave type in the collection.
        return DeleteWhereAsync(_ => true, cancellationToken);
    }
}
