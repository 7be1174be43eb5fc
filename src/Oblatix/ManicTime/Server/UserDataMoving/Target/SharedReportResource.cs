/*
 * Copies a SharedReport's id, hash, name, tag combinations and billable filter type into a plain
 * settable resource through Create.
 */
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class SharedReportResource
{
    public int Id { get; set; }
    public string Hash { get; set; }
    public string? Name { get; set; }
    public string[] TagCombinations { get; set; }
    public int BillableFilterType { get; set; }

    /// <summary>
    /// The tag combination array is assigned by reference, so the resource and the report share the
    /// same array.
    /// </summary>
    public static SharedReportResource Create(SharedReport sharedReport)
    {
        return new()
        {
            Id = sharedReport.Id,
            Hash = sharedReport.Hash,
            Name = sharedReport.Name,
            TagCombinations = sharedReport.TagCombinations,
            BillableFilterType = sharedReport.BillableFilterType
        };
    }
}
