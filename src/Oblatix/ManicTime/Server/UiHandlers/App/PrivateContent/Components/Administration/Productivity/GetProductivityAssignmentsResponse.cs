/*
 * Builds the response for listing productivity assignments, which pairs productivity type names
 * with one flat model per report group made from a top group and its productivity type, category
 * and custom-assignment count.
 */
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Shared.Productivity;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record GetProductivityAssignmentsResponse(
    ProductivityTypeNameModels[] ProductivityTypeNames,
    GroupReportModel[] Groups);

/// <summary>
/// GroupType holds the report group type as an int, and TotalSeconds holds the group's total time.
/// </summary>
public record GroupReportModel(
    int GroupType,
    string Key,
    string Name,
    string Color,
    bool HasIcon,
    ProductivityTypeModel? ProductivityType,
    int? CategoryId,
    int NoOfCustomAssignments,
    TimeSpanSeconds TotalSeconds)
{
    /// <summary>
    /// Only display fields come from the group. The caller passes the assignment data, and a null
    /// productivity type goes through ToProductivityTypeModel.
    /// </summary>
    public static GroupReportModel Create(
        TopGroup group,
        ProductivityType? productivityType,
        int? categoryId,
        int noOfCustomAssignments)
        => new(
            GroupType: group.ReportGroupType.ToIntValue(),
            Key: group.Key,
            Name: group.Name,
            Color: group.Color,
            HasIcon: group.HasIcon,
            ProductivityType: productivityType.ToProductivityTypeModel(),  // From ProductivityModelsExtensions
            CategoryId: categoryId,
            NoOfCustomAssignments: noOfCustomAssignments,
            TotalSeconds: group.TotalTime);
}
