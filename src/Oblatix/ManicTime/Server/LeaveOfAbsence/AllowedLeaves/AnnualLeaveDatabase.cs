/*
 * Stores annual leave allowances in the annualLeaves document collection, keyed by the decimal
 * string of Id. DeleteAsync(int) converts the ID the same way, so 42 deletes the document stored
 * as "42".
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeave(int Id, int UserId, int Year, decimal Days);

public class AnnualLeaveDatabase : DocumentCollection<AnnualLeave>
{
    public AnnualLeaveDatabase(DocumentDatabase database) : base(database, "annualLeaves")
    {
    }

    protected override string GetId(AnnualLeave document) => document.Id.ToString();

    public Task<bool> DeleteAsync(int id, CancellationToken cancellationToken)
    {
        return DeleteAsync(id.ToString(), cancellationToken);
    }
}
